using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using StickyNotesServer;

namespace StickyNotes.Tests;

/// <summary>Before any test: a throwaway profile folder, and the stand-in server on a free local port.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// This runs before any test in the assembly, so both variables are set before anything reads
    /// them.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("stickynotes-tests").FullName);
        // Port 0 lets the OS choose a free port.
        WebApplication server = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        server.StartAsync().GetAwaiter().GetResult();
        // The URL is read only after the server starts, because only then does it hold the real
        // port.
        Environment.SetEnvironmentVariable("STICKYNOTES_API_URL", server.Urls.First() + "/api/v1");
    }
}
