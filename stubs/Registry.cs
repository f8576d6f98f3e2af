// Stand-in for Microsoft.Win32.Registry, which throws on Linux: the current-user hive only, held in
// memory for the life of the process, with the members StartupService calls. It shadows the
// framework type in the tests (NoWarn CS0436).
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase), string.Empty);
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object>> _hive;
    private readonly string _path;

    internal RegistryKey(Dictionary<string, Dictionary<string, object>> hive, string path)
    {
        _hive = hive;
        _path = path;
    }

    public RegistryKey? OpenSubKey(string name)
    {
        lock (_hive) return _hive.ContainsKey(Combine(name)) ? new RegistryKey(_hive, Combine(name)) : null;
    }

    /// <summary>
    /// writable is ignored and only the full path becomes a key; .NET's RegistryKey also creates
    /// each missing parent key and returns a read-only key for false.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        lock (_hive)
        {
            if (!_hive.ContainsKey(Combine(subkey)))
                _hive[Combine(subkey)] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            return new RegistryKey(_hive, Combine(subkey));
        }
    }

    public object? GetValue(string? name)
    {
        lock (_hive) return _hive.TryGetValue(_path, out var values) && values.TryGetValue(name ?? string.Empty, out var value) ? value : null;
    }

    public void SetValue(string? name, object value)
    {
        lock (_hive) _hive[_path][name ?? string.Empty] = value;
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        lock (_hive)
        {
            if (!_hive[_path].Remove(name) && throwOnMissingValue)
                throw new ArgumentException("No value exists with that name.");
        }
    }

    public void Dispose()
    {
    }

    private string Combine(string name) => _path.Length == 0 ? name : _path + "\\" + name;
}
