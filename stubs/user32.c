/* Stand-in for the display calls of Windows' user32.dll that DisplayProbe.cs imports, with the
   struct layouts that DisplayProbe.cs declares. The displays are a device; this one reports those
   named by the environment variable USER32_DISPLAYS: entries separated by spaces, each
   WIDTHxHEIGHT+X+Y as the desktop sees it, with an optional @90, @180 or @270 (unset: one display
   1920x1080+0+0). Display n (from 1) is \\.\DISPLAYn showing "Monitor n"; the first is the primary.
   There are no windows: MonitorFromWindow gives the primary display. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { Most = 16, InvalidParameter = 87, InsufficientBuffer = 122 };

typedef struct { uint32_t low; int32_t high; } Luid;
typedef struct { int32_t x, y; } Point;
typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { uint32_t size; Rect monitor, work; uint32_t flags; uint16_t device[32]; } Monitor;
typedef struct { uint32_t type, size; Luid adapter; uint32_t id; } Header;
typedef struct { Header header; uint16_t name[32]; } SourceName;
typedef struct {
  Header header;
  uint32_t flags, technology;
  uint16_t manufacturer, product;
  uint32_t connector;
  uint16_t name[64], path[128];
} TargetName;
typedef struct { Luid adapter; uint32_t id, mode, flags; } Source;
typedef struct {
  Luid adapter;
  uint32_t id, mode, technology, rotation, scaling, refresh[2], scan;
  int32_t available;
  uint32_t flags;
} Target;
typedef struct { Source source; Target target; uint32_t flags; } DisplayPath;
/* A source mode uses width to y, a target mode activeWidth and activeHeight: offsets 0 to 44 of 64. */
typedef struct {
  uint32_t type, id;
  Luid adapter;
  uint32_t width, height, format;
  int32_t x, y;
  uint32_t unused, activeWidth, activeHeight, rest[4];
} Mode;

typedef struct { uint32_t width, height, rotation; int32_t x, y; } Display;
static const Luid Adapter = {1, 0};

/* Reads USER32_DISPLAYS into displays; gives their count, or -1 when an entry is malformed. */
static int Displays(Display *displays) {
  const char *value = getenv("USER32_DISPLAYS");
  char text[1024];
  int count = 0;
  snprintf(text, sizeof text, "%s", value ? value : "1920x1080+0+0");
  for (char *entry = strtok(text, " "); entry && count < Most; entry = strtok(NULL, " ")) {
    Display *display = &displays[count++];
    unsigned degrees = 0;
    char end;
    int fields = sscanf(entry, "%ux%u+%d+%d@%u%c", &display->width, &display->height,
                        &display->x, &display->y, &degrees, &end);
    if ((fields != 4 && fields != 5) || degrees % 90 || degrees > 270) return -1;
    display->rotation = 1 + degrees / 90;
  }
  return count;
}

static const char DeviceName[] = "\\\\.\\DISPLAY%u", MonitorName[] = "Monitor %u";

/* Writes the name of display number (from 1) into a UTF-16 field. */
static void Name(uint16_t *target, const char *format, unsigned number) {
  char text[32], *letter = text;
  snprintf(text, sizeof text, format, number);
  while ((*target++ = (unsigned char)*letter++)) {}
}

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes) {
  Display displays[Most];
  int count = Displays(displays);
  (void)flags;
  if (count < 0) return InvalidParameter;
  *paths = count;
  *modes = 2 * count;
  return 0;
}

int32_t QueryDisplayConfig(uint32_t flags, uint32_t *pathCount, DisplayPath *paths,
                           uint32_t *modeCount, Mode *modes, void *topology) {
  Display displays[Most];
  int count = Displays(displays);
  (void)flags; (void)topology;
  if (count < 0) return InvalidParameter;
  if (*pathCount < (uint32_t)count || *modeCount < 2u * count) return InsufficientBuffer;
  for (int index = 0; index < count; index++) {
    Display *display = &displays[index];
    Mode *source = &modes[2 * index], *target = source + 1;
    int turned = display->rotation == 2 || display->rotation == 4;
    paths[index] = (DisplayPath){
      .source = {Adapter, index, 2 * index, 0},
      .target = {.adapter = Adapter, .id = index, .mode = 2 * index + 1,
                 .rotation = display->rotation, .available = 1},
      .flags = 1};
    *source = (Mode){.type = 1, .id = index, .adapter = Adapter, .width = display->width,
                     .height = display->height, .x = display->x, .y = display->y};
    *target = (Mode){.type = 2, .id = index, .adapter = Adapter,
                     .activeWidth = turned ? display->height : display->width,
                     .activeHeight = turned ? display->width : display->height};
  }
  *pathCount = count;
  *modeCount = 2 * count;
  return 0;
}

/* Type 1 names a source (\\.\DISPLAYn), type 2 a target (Monitor n). */
int32_t DisplayConfigGetDeviceInfo(Header *header) {
  Display displays[Most];
  if ((int)header->id >= Displays(displays)) return InvalidParameter;
  if (header->type == 1) {
    Name(((SourceName *)header)->name, DeviceName, header->id + 1);
  } else if (header->type == 2) {
    Name(((TargetName *)header)->name, MonitorName, header->id + 1);
  } else {
    return InvalidParameter;
  }
  return 0;
}

void *MonitorFromWindow(void *window, uint32_t flags) {
  (void)window; (void)flags;
  return (void *)1;
}

/* Flag 0 gives none for a point outside every display; the other flags give the primary. */
void *MonitorFromPoint(Point point, uint32_t flags) {
  Display displays[Most];
  int count = Displays(displays);
  for (int index = 0; index < count; index++) {
    Display *display = &displays[index];
    if (point.x >= display->x && point.x < display->x + (int32_t)display->width &&
        point.y >= display->y && point.y < display->y + (int32_t)display->height)
      return (void *)(intptr_t)(index + 1);
  }
  return flags == 0 ? NULL : (void *)1;
}

int32_t GetMonitorInfoW(void *handle, Monitor *monitor) {
  Display displays[Most];
  intptr_t number = (intptr_t)handle; /* a monitor handle is the display's number, from 1 */
  if (number < 1 || number > Displays(displays)) return 0;
  Display *display = &displays[number - 1];
  monitor->monitor = (Rect){display->x, display->y, display->x + (int32_t)display->width,
                            display->y + (int32_t)display->height};
  monitor->work = monitor->monitor;
  monitor->flags = number == 1;
  Name(monitor->device, DeviceName, number);
  return 1;
}

int32_t SetProcessDpiAwarenessContext(void *context) {
  (void)context;
  return 1;
}
