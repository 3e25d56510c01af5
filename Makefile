EXE = src/MelroRex/bin/Debug/net48/MelroRex.exe
STUB = stubs/libadvapi32.so

.PHONY: all build test run

all: build $(STUB)

build:
	dotnet build src/MelroRex

$(STUB): stubs/advapi32.c
	gcc -shared -fPIC -o $@ $<

test: all
	dotnet test tests/MelroRex.Tests

run: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs:$$LD_LIBRARY_PATH mono-service --no-daemon $(EXE)
