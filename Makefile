# make test              build the stand-in and the code, run the tests under Xvfb
# make run ARGS="/demo"  build and start DiskProbe under Mono (no display: xvfb-run -a make run ARGS="/demo")

STUB := $(CURDIR)/build/libkernel32.so
EXE  := src/bin/Debug/net48/DiskProbe.exe

.PHONY: build test run

$(STUB): stubs/kernel32.c
	mkdir -p build
	gcc -shared -fPIC -O2 -Wall -o $@ $<

build: $(STUB)
	dotnet build src/DiskProbe.csproj -nologo -v q

# The website is pointed at a closed port of this machine, so no test asks outside.
test: $(STUB)
	DISKPROBE_WEBSITE=http://127.0.0.1:9 LD_PRELOAD=$(STUB) xvfb-run -a dotnet test tests/DiskProbe.Tests.csproj -nologo

run: build
	LD_PRELOAD=$(STUB) mono $(EXE) $(ARGS)
