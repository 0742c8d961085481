/*
 * Tracks an offline trial period for the current Windows user on this machine and prints its state
 * as JSON. Main derives a binding hash from the machine identifier and user SID, then runs Check
 * under a named mutex. Check reads the two stored copies of the record, decrypts and merges them,
 * advances lastSeen and rewrites both copies before reporting a status. A --self-test argument
 * runs the same logic against an in-memory store instead.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Times are milliseconds since the Unix epoch; expired is kept once set, so a later clock rollback
/// cannot undo expiry.
/// </summary>
public class TrialRecord { public string binding; public long startedAt, lastSeen; public bool expired; public int version = 1; }
/// <summary>
/// Read returns one entry per stored copy, with null where that copy is absent.
/// </summary>
interface ITrialStore { byte[][] Read(); void Write(byte[] value); }
class WindowsTrialStore : ITrialStore {
  const string Key = @"Software\BelvaTec\Zentimer\OfflineTrial30";
  readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaTec", "Zentimer", "OfflineTrial30", "trial.dat");
  public byte[][] Read() {
    byte[] registry = null;
    // A present value that is not binary becomes an empty array, which counts as a present copy
    // and then fails decoding.
    using (var k = Registry.CurrentUser.OpenSubKey(Key)) { if (k?.GetValue("Record") != null) registry = k.GetValue("Record") as byte[] ?? new byte[0]; }
    return new[] { File.Exists(file) ? File.ReadAllBytes(file) : null, registry };
  }
  public void Write(byte[] value) {
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    string temporary = file + ".tmp"; File.WriteAllBytes(temporary, value);
    // The record is written to a temporary file first, then swapped in, or moved into place when
    // no file exists yet.
    if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
    using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("Record", value, RegistryValueKind.Binary);
  }
}
/// <summary>
/// Write puts a separate copy into each slot, matching the file-plus-registry pair of the Windows
/// store.
/// </summary>
class MemoryTrialStore : ITrialStore { public byte[][] slots = new byte[2][]; public byte[][] Read() { return slots; } public void Write(byte[] value) { slots = new[] { value.ToArray(), value.ToArray() }; } }
class TrialState {
  const long Day = 86_400_000, Duration = 30 * Day;
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelvaTec.Zentimer.OfflineTrial30.v1");

  static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
  /// <summary>
  /// The data is encrypted for the current user with extra entropy, so raw field names never appear
  /// in the stored bytes.
  /// </summary>
  static byte[] Encode(TrialRecord record) { return ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(record)), Entropy, DataProtectionScope.CurrentUser); }
  static TrialRecord Decode(byte[] bytes, string binding) {
    var record = Json.Deserialize<TrialRecord>(Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser)));
    // The final test keeps startedAt + Duration in Check from overflowing; a record from another
    // binding is rejected here like a corrupt one.
    if (record == null || record.version != 1 || record.binding != binding || record.startedAt <= 0 || record.lastSeen < record.startedAt || record.startedAt > long.MaxValue - Duration) throw new Exception("Invalid trial record");
    return record;
  }
  static object Check(ITrialStore store, long now, string binding) {
    var slots = store.Read(); var records = new List<TrialRecord>(); bool any = false;
    // A copy that fails to decode is skipped, and any copy that decodes survives.
    foreach (var value in slots) { if (value == null) continue; any = true; try { records.Add(Decode(value, binding)); } catch {} }
    // If copies exist but none decode, the result is returned before any write, so damaged or
    // foreign records never start a fresh trial.
    if (any && records.Count == 0) return new { status = "invalid", daysRemaining = 0, startedAt = 0L, expiresAt = 0L, now, lastSeen = 0L };
    // Merging takes the earliest start, the latest lastSeen and any expired flag. Deleting one
    // copy therefore cannot reset the trial, and the rewrite restores it.
    var merged = records.Count == 0 ? new TrialRecord { binding = binding, startedAt = now, lastSeen = now } : new TrialRecord { binding = binding, startedAt = records.Min(r => r.startedAt), lastSeen = records.Max(r => r.lastSeen), expired = records.Any(r => r.expired) };
    // Rollback counts only beyond five minutes: with lastSeen at day 13, a clock reading of day 10
    // sets clockBack.
    long expires = merged.startedAt + Duration; bool clockBack = now < merged.lastSeen - 300000;
    merged.expired = merged.expired || now >= expires; merged.lastSeen = Math.Max(now, merged.lastSeen); store.Write(Encode(merged));
    string status = merged.expired ? "expired" : clockBack ? "clock" : "active";
    // For example, starting at S and checking at S+12 days leaves 18 days to expiry, so 18; at
    // S+30 days minus 1 ms, the ceiling of 1 ms gives 1.
    return new { status, daysRemaining = status == "active" ? (int)Math.Ceiling((expires - merged.lastSeen) / (double)Day) : 0, startedAt = merged.startedAt, expiresAt = expires, now, lastSeen = merged.lastSeen };
  }
  /// <summary>
  /// Round-trips through JSON so the self-test can read anonymous-object fields by name; the small
  /// daysRemaining is cast to int, while the large startedAt goes through Convert.ToInt64.
  /// </summary>
  static Dictionary<string, object> AsMap(object value) { return Json.Deserialize<Dictionary<string, object>>(Json.Serialize(value)); }
  static void Assert(bool ok, string message) { if (!ok) throw new Exception(message); }
  static object SelfTest() {
    var checks = new List<string>{}; var store = new MemoryTrialStore();
    var first = AsMap(Check(store, 1800000000000L, "isolated-test-binding")); Assert((int)first["daysRemaining"] == 30, "Initial days");
    Assert(!Encoding.UTF8.GetString(store.slots[0]).Contains("startedAt"), "Record is protected");
    checks.Add("First launch starts exactly 30 days in protected storage");
    var restarted = AsMap(Check(store, 1800000000000L + 12*Day, "isolated-test-binding")); Assert((int)restarted["daysRemaining"] == 18 && Convert.ToInt64(restarted["startedAt"]) == 1800000000000L, "Restart kept start");
    checks.Add("Restart keeps the original start and countdown");
    // With slot 0 cleared, Check reads only slot 1 and its write refills both slots.
    store.slots[0] = null; var recovered = AsMap(Check(store, 1800000000000L + 13*Day, "isolated-test-binding")); Assert((int)recovered["daysRemaining"] == 17 && store.slots[0] != null, "Mirror recovery");
    checks.Add("Removing one copy restores the original trial from its mirror");
    var rollback = AsMap(Check(store, 1800000000000L + 10*Day, "isolated-test-binding")); Assert((string)rollback["status"] == "clock", "Rollback detection");
    checks.Add("Clock rollback is detected without moving the start");
    var corrected = AsMap(Check(store, 1800000000000L + 13*Day, "isolated-test-binding")); Assert((string)corrected["status"] == "active", "Corrected clock");
    var final = AsMap(Check(store, 1800000000000L + 30*Day - 1, "isolated-test-binding")); Assert((int)final["daysRemaining"] == 1, "Last day");
    var expired = AsMap(Check(store, 1800000000000L + 30*Day, "isolated-test-binding")); Assert((string)expired["status"] == "expired", "Exact expiry");
    // The flag latched at day 30 keeps the status expired even at day 5.
    var rolled = AsMap(Check(store, 1800000000000L + 5*Day, "isolated-test-binding")); Assert((string)rolled["status"] == "expired", "Expiry latch");
    checks.Add("Exact 30-day expiry remains expired after a clock rollback");
    var corrupt = new MemoryTrialStore(); corrupt.slots[0] = new byte[]{1,2,3}; Assert((string)AsMap(Check(corrupt, 1800000000000L, "isolated-test-binding"))["status"] == "invalid", "Corrupt state");
    checks.Add("Corrupt records do not start a new trial");
    // The stored records were bound to a different binding, so decoding fails and the status is
    // invalid.
    Assert((string)AsMap(Check(store, 1800000000000L, "another-user"))["status"] == "invalid", "Machine binding");
    checks.Add("Records are bound to the original Windows identity");
    return new { checks, all = true };
  }
  static void Main(string[] args) {
    try {
      if (args.Length == 1 && args[0] == "--self-test") { Console.Write(Json.Serialize(SelfTest())); return; }
      if (args.Length != 0) throw new Exception("Unsupported trial command.");
      string device;
      using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) device = key == null ? Environment.MachineName : Convert.ToString(key.GetValue("MachineGuid", Environment.MachineName));
      string binding;
      // The binding changes if either the machine identifier or the user SID differs, and stored
      // records decode only under the same binding.
      using (var sha = SHA256.Create()) binding = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(device + ":" + WindowsIdentity.GetCurrent().User.Value)));
      // Base64 '/' and '+' are mapped to '_' and '-' in the mutex name. The Local prefix scopes
      // the mutex to the session.
      using (var mutex = new Mutex(false, "Local\\BelvaTec.ZentimerTrial." + binding.Replace('/', '_').Replace('+', '-'))) {
        // An abandoned mutex still grants ownership, so it counts as acquired. The release runs
        // only when the mutex was actually held.
        bool acquired = false; try { try { acquired = mutex.WaitOne(15000); } catch (AbandonedMutexException) { acquired = true; } if (!acquired) throw new Exception("Trial state is busy."); Console.Write(Json.Serialize(Check(new WindowsTrialStore(), Now(), binding))); } finally { if (acquired) mutex.ReleaseMutex(); }
      }
    } catch { Console.Write(Json.Serialize(new { status = "storage", daysRemaining = 0, startedAt = 0L, expiresAt = 0L, now = Now(), lastSeen = 0L })); Environment.ExitCode = 1; }
  }
}
