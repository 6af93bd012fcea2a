// Stands in for the StickyNotes server. Start: dotnet run --project stubs/StickyNotesServer -- --urls http://127.0.0.1:5080
StickyNotesServer.StubServer.Create(args).Run();
