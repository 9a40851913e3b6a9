/*
 * The program's own container (ServiceRegistration), built on a fresh temporary database.
 */
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.App;
using NovelistAI.Tests.Data;

namespace NovelistAI.Tests.App;

public sealed class TestApp : IDisposable
{
    private readonly TestDb _db = new();

    public ServiceProvider Services { get; }

    public TestApp() => Services = ServiceRegistration.BuildServices(_db.Cs);

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        _db.Dispose();
    }
}
