# make test: builds the stand-ins and the program, writes the stand-in registry content, and runs
# the tests under Xvfb.
test: build
	mono stubs/bin/WindowsRegistry.exe
	xvfb-run -a dotnet test tests

build:
	$(MAKE) -C stubs
	dotnet build src

.PHONY: test build
