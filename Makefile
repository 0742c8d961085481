MCS = mcs -nologo -r:System.Web.Extensions -r:System.Security

all: bin/DisplayProbe.exe bin/ProjectFileAssociation.exe bin/TrialState.exe bin/libuser32.so bin/libshell32.so

bin/DisplayProbe.exe: src/DisplayProbe.cs
bin/ProjectFileAssociation.exe: src/ProjectFileAssociation.cs
# The stand-in for the Windows account identity takes the place of Mono's (warning CS0436).
bin/TrialState.exe: src/TrialState.cs stubs/WindowsIdentity.cs

bin/%.exe:
	@mkdir -p bin
	$(MCS) -out:$@ $^

bin/lib%.so: stubs/%.c
	@mkdir -p bin
	gcc -shared -fPIC -Wall -o $@ $<

test: all
	bash tests/run.sh

clean:
	rm -rf bin

.PHONY: all test clean
