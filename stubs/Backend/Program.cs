// Plain stand-in for the launcher's backend server, not the real one (see BackendServer.cs).
BackendStub.BackendServer.Build(args).Run();
