using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaLio.Core;

/// <summary>A small JSON store of recently used connection settings.</summary>
public sealed class RecentConnectionsStore
{
	/// <summary>
	/// Enums are stored by name, so reordering enum members doesn't change what saved files mean.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() }
	};

	private readonly string _path;

	public RecentConnectionsStore(string path)
	{
		_path = path;
	}

	/// <summary>The default store for the current user.</summary>
	public static RecentConnectionsStore CreateDefault() => new(Path.Combine(AppStorage.Directory, "recents.json"));

	/// <summary>All recent connections, newest first.</summary>
	public IReadOnlyList<RecentConnection> Load()
	{
		try
		{
			using var stream = File.OpenRead(_path);
			var items = JsonSerializer.Deserialize<List<RecentConnection>>(stream, JsonOptions);
			// Entries with no address are dropped, and the result is sorted here rather than
			// trusting the file's order, so callers always get newest first.
			return items?.Where(c => !string.IsNullOrEmpty(c.Address)).OrderByDescending(c => c.LastConnected).ToList() ?? [];
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			// A missing, unreadable or corrupt file reads as an empty list. The next Save then
			// overwrites it.
			return [];
		}
	}

	/// <summary>Adds or updates a connection, keeping the most recent entries.</summary>
	public void Add(RecentConnection connection)
	{
		// Load, filter and Save run with no lock, so two concurrent writers can lose one another's
		// change.
		var existing = Load();

		// Reconnecting to a known server without a name carries its stored name over rather than clearing it.
		if (connection.Name is null && existing.FirstOrDefault(c => IsSame(c, connection)) is { Name: { } name })
			connection = connection with { Name = name };

		// Duplicates are matched on address and user name, ignoring case, so a reconnect replaces
		// the old entry rather than adding a second one.
		Save(existing.Where(c => !IsSame(c, connection)).Prepend(connection));
	}

	/// <summary>Removes a recently used connection.</summary>
	public void Remove(RecentConnection connection) => Save(Load().Where(c => !IsSame(c, connection)));

	/// <summary>Replaces one recently used connection with another.</summary>
	public void Replace(RecentConnection old, RecentConnection updated) =>
		Save(Load().Where(c => !IsSame(c, old) && !IsSame(c, updated)).Append(updated));

	private void Save(IEnumerable<RecentConnection> connections)
	{
		// Sorting before Take keeps the newest MaxEntries. With 25 stored entries, the 5 oldest
		// are dropped.
		var recent = connections.OrderByDescending(c => c.LastConnected).Take(MaxEntries).ToList();
		// GetFullPath gives a bare file name a directory, so GetDirectoryName doesn't return an
		// empty string.
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

		// Writing to a side file and then moving it over the target means a failed write leaves
		// the previous file in place.
		var temp = _path + ".tmp";
		File.WriteAllText(temp, JsonSerializer.Serialize(recent, JsonOptions));
		File.Move(temp, _path, overwrite: true);
	}

	private static bool IsSame(RecentConnection a, RecentConnection b)
	{
		return string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase) &&
		       string.Equals(a.UserName, b.UserName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The limit applies on every Save, including Remove and Replace.
	/// </summary>
	public const int MaxEntries = 20;
}
