// The phone's start: hands a new App to the host; the first argument may be a tile's URI.
System.Environment.Exit(PhoneHost.Host.Run(new CameraBurst.App(), args));
