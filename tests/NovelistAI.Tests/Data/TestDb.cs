/*
 * Shared pieces of the Data tests: a fresh SQLite file per test class, initialised twice, and a
 * check that a model read back from a store equals the one saved, property by property.
 */
using System.Collections;
using System.Text.Json;
using NovelistAI.Data;

namespace NovelistAI.Tests.Data;

public sealed class TestDb : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"novelistai-{Guid.NewGuid():N}.db");

    public string Cs { get; }

    public TestDb()
    {
        Cs = $"Data Source={_path};Pooling=False";
        // Initialize registers Dapper's process-wide type handlers; test classes run one after
        // another (AssemblyInfo.cs), so no two initialise at once.
        new DatabaseInitializer(Cs).Initialize();
        new DatabaseInitializer(Cs).Initialize();
    }

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Lists are compared item by item and nested settings objects through their JSON; everything
    /// else with Equals.
    /// </summary>
    public static void AssertSame<T>(T expected, T? actual)
    {
        Assert.NotNull(actual);
        foreach (var p in typeof(T).GetProperties())
        {
            object? e = p.GetValue(expected), a = p.GetValue(actual);
            if (e is IEnumerable list && e is not string)
                Assert.Equal(list.Cast<object>(), ((IEnumerable)a!).Cast<object>());
            else if (e != null && p.PropertyType.IsClass && e is not string)
                Assert.Equal(JsonSerializer.Serialize(e), JsonSerializer.Serialize(a));
            else
                Assert.True(Equals(e, a), $"{typeof(T).Name}.{p.Name}: saved {e}, read {a}");
        }
    }
}
