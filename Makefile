EXE = src/MelroRex/bin/Debug/net48/MelroRex.exe
STUBS = stubs/libadvapi32.so stubs/libwintrust.so

.PHONY: all build test run

all: build $(STUBS)

build:
	dotnet build src/MelroRex

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -o $@ $< -lcrypto

test: all
	dotnet test tests/MelroRex.Tests

run: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs:$$LD_LIBRARY_PATH mono-service --no-daemon $(EXE)
