# Builds the add-in, its stand-in host and the tests, then runs the tests under Mono on a virtual display.
RUNNER = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

test:
	dotnet build host/Host.csproj
	dotnet build tests/CodeOrganizer.Tests.csproj
	xvfb-run -a mono $(RUNNER) tests/bin/Debug/net48/CodeOrganizer.Tests.dll -noshadow -parallel none
