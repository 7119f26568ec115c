# make test: builds the Windows-call stand-in and the program, then runs the tests with the stand-in loaded and a HOME of their own.
# make run ARGS="...": builds and starts the program under Mono with the stand-in loaded.
STAND_IN = build/libuser32.so
WITH_STAND_IN = LD_PRELOAD=$(CURDIR)/$(STAND_IN) LD_LIBRARY_PATH=$(CURDIR)/build

.PHONY: test run

$(STAND_IN): stubs/win32.c
	mkdir -p build
	gcc -shared -fPIC -O2 -Wall -o $@ $<

test: $(STAND_IN)
	dotnet build tests -c Release
	rm -rf build/home && mkdir -p build/home
	HOME=$(CURDIR)/build/home $(WITH_STAND_IN) dotnet test tests -c Release --no-build

run: $(STAND_IN)
	@dotnet build src -c Release -v quiet -nologo
	@$(WITH_STAND_IN) mono src/bin/Release/net48/openOfficetab.exe $(ARGS)
