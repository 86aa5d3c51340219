/*
 * Keeps the user's key overrides on top of a catalog, together with keys parked as pending because
 * another command holds them and a note per command for its row. Record, Clear and Reset each look
 * up the command and drop its old pending entry and note first. Each then changes the map, parks
 * the key as pending, or leaves a note giving the refusal. Reassign answers a pending key by
 * blanking the other holder's override, and DropPending discards it. Rows and Row build display
 * rows from the map, the pending keys, the notes and an index of commands sharing a key.
 */
namespace Allelin;

/// <summary>A key waiting for an answer: it is already held by another command.</summary>
internal sealed record PendingKey(KeySpec Key, string OtherId);

/// <summary>One command's line in the shortcut list.</summary>
internal sealed record ShortcutRow(CatalogCommand Command, KeySpec? Key, bool Changed, ShortcutNote Note, PendingKey Pending)
{
    public bool Fixed
    {
        get { return Command.Fixed; }
    }

    /// <summary>
    /// Shows "None" when the command has no key.
    /// </summary>
    public string KeyText
    {
        get { return Key?.Display ?? "None"; }
    }
}

/// <summary>A titled group of rows.</summary>
internal sealed record ShortcutRowGroup(string Name, IReadOnlyList<ShortcutRow> Rows);

// ShortcutsEditor · the editing state behind the shortcut list: the user's
// overrides, the keys waiting for an answer and the note shown on each row.
internal sealed class ShortcutsEditor
{
    public const string CustomiseLabel = "Customise…";
    public const string CustomiseTip = "Change the shortcuts (also Settings ▸ Shortcuts…)";

    private readonly KeyCatalog _catalog;
    private readonly Dictionary<string, string> _map;
    /// <summary>
    /// Null means every catalog command is listed; tool commands are listed either way.
    /// </summary>
    private readonly HashSet<string> _available;
    /// <summary>
    /// Passed to the catalog's Check for each recorded key.
    /// </summary>
    private readonly Func<KeySpec, string> _external;
    /// <summary>
    /// Keyed by command id: a key the user chose that another command already holds, kept until
    /// Reassign or DropPending.
    /// </summary>
    private readonly Dictionary<string, PendingKey> _pending = new Dictionary<string, PendingKey>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by command id; a stored note takes precedence over the notes MakeRow works out.
    /// </summary>
    private readonly Dictionary<string, ShortcutNote> _notes = new Dictionary<string, ShortcutNote>(StringComparer.Ordinal);

    public ShortcutsEditor(KeyCatalog catalog, IReadOnlyDictionary<string, string> initial, IEnumerable<string> available = null, Func<KeySpec, string> external = null)
    {
        _catalog = catalog;
        // Initial overrides are cleaned through the catalog before any edit.
        _map = catalog.Clean(initial);
        _available = available == null ? null : new HashSet<string>(available, StringComparer.Ordinal);
        _external = external;
    }

    public KeyCatalog Catalog
    {
        get { return _catalog; }
    }

    /// <summary>The user's overrides, cleaned.</summary>
    public IReadOnlyDictionary<string, string> Map
    {
        // Cleaned again on each read, so ChangedCount counts cleaned entries, not raw map entries.
        get { return _catalog.Clean(_map); }
    }

    public int ChangedCount
    {
        get { return Map.Count; }
    }

    public static string Summary(int changed)
    {
        // For example, 3 gives "3 changed" and 0 gives "The standard keys".
        if (changed != 0) return $"{changed} changed";
        return "The standard keys";
    }

    public string Summary()
    {
        return Summary(ChangedCount);
    }

    public bool HasPending
    {
        get { return _pending.Count > 0; }
    }

    private bool Listed(CatalogCommand c)
    {
        return _available == null || _available.Contains(c.Id) || c.IsTool;
    }

    public KeySpec? KeyOf(string id)
    {
        CatalogCommand command = _catalog.Command(id);
        if (command == null) return null;
        return _catalog.Effective(command, _map);
    }

    public EditResult Record(string id, KeySpec key)
    {
        CatalogCommand command = _catalog.Command(id);
        if (command == null) return EditResult.Refused;
        // Dropping the previous question and note first means a new attempt always replaces the
        // old answer.
        _pending.Remove(id);
        _notes.Remove(id);
        if (command.Fixed)
        {
            _notes[id] = new ShortcutNote("Can't be changed", false);
            return EditResult.Fixed;
        }
        Refusal refusal = _catalog.Check(key, command, _external);
        if (refusal != null)
        {
            _notes[id] = new ShortcutNote(key.Display + ": " + refusal.Message, true);
            return EditResult.Refused;
        }
        KeySpec? current = _catalog.Effective(command, _map);
        // Recording the key the command already has is reported as Unchanged before any conflict
        // check, so a command never conflicts with itself.
        if (current != null && current.Value.Matches(key)) return EditResult.Unchanged;
        // On a conflict the map stays untouched; the key only takes effect through Reassign.
        CatalogCommand other = _catalog.Conflict(key, command, _map);
        if (other != null)
        {
            _pending[id] = new PendingKey(key, other.Id);
            _notes[id] = new ShortcutNote(key.Display + " is " + other.DisplayTitle, true);
            return EditResult.Waiting;
        }
        // Stores the base key's spec as the override text.
        _map[id] = key.Base.Spec;
        return EditResult.Applied;
    }

    public EditResult Clear(string id)
    {
        CatalogCommand command = _catalog.Command(id);
        if (command == null) return EditResult.Refused;
        _pending.Remove(id);
        _notes.Remove(id);
        if (command.Fixed)
        {
            _notes[id] = new ShortcutNote("Can't be changed", false);
            return EditResult.Fixed;
        }
        // Stores an override entry rather than removing it, because Reset removes the entry to
        // return to the standard key.
        if (_catalog.Effective(command, _map) == null) return EditResult.Unchanged;
        _map[id] = "";
        return EditResult.Applied;
    }

    public EditResult Reset(string id)
    {
        CatalogCommand command = _catalog.Command(id);
        if (command == null) return EditResult.Refused;
        _pending.Remove(id);
        _notes.Remove(id);
        // A command without a standard key has nothing to conflict over, so its entry is simply
        // removed.
        KeySpec? standard = command.DefaultKey;
        if (standard != null)
        {
            CatalogCommand other = _catalog.Conflict(standard.Value, command, _map);
            if (other != null)
            {
                _pending[id] = new PendingKey(standard.Value, other.Id);
                _notes[id] = new ShortcutNote(standard.Value.Display + " is " + other.DisplayTitle, true);
                return EditResult.Waiting;
            }
        }
        _map.Remove(id);
        return EditResult.Applied;
    }

    /// <summary>Answer a waiting key with yes: take it from the other command.</summary>
    public bool Reassign(string id)
    {
        PendingKey pending;
        if (!_pending.TryGetValue(id, out pending)) return false;
        CatalogCommand command = _catalog.Command(id);
        if (command == null) return false;
        _pending.Remove(id);
        _notes.Remove(id);
        // Conflict is checked again against the current map, which may have changed since the key
        // was parked; if nobody holds it now, nothing is taken.
        CatalogCommand other = _catalog.Conflict(pending.Key, command, _map);
        if (other != null)
        {
            _map[other.Id] = "";
            _notes[other.Id] = new ShortcutNote(pending.Key.Display + " moved to " + command.DisplayTitle, false);
        }
        _map[id] = pending.Key.Base.Spec;
        // Other pending questions about the same key on the same side, tool or menu, referred to
        // the old holder, so they are dropped with their notes and must be recorded again.
        List<string> settled = _pending
            .Where(kv => kv.Value.Key.Matches(pending.Key) && _catalog.Command(kv.Key)?.IsTool == command.IsTool)
            .Select(kv => kv.Key)
            .ToList();
        foreach (string stale in settled)
        {
            _pending.Remove(stale);
            _notes.Remove(stale);
        }
        return true;
    }

    public void DropPending(string id)
    {
        _pending.Remove(id);
        _notes.Remove(id);
    }

    public void RestoreAll()
    {
        _map.Clear();
        _pending.Clear();
        _notes.Clear();
    }

    private ShortcutRow MakeRow(CatalogCommand c, IReadOnlyDictionary<string, List<CatalogCommand>> sharing, IReadOnlyDictionary<string, string> clean)
    {
        PendingKey pending;
        _pending.TryGetValue(c.Id, out pending);
        // A pending key is shown in place of the effective key, so the row displays the choice
        // awaiting an answer.
        KeySpec? key = pending != null ? pending.Key : _catalog.Effective(c, _map);
        ShortcutNote note = _notes.GetValueOrDefault(c.Id);
        // Note precedence: a stored note, then the fixed note, then a shared-key warning.
        if (note == null && c.Fixed) note = new ShortcutNote("Can't be changed", false);
        if (note == null && key != null)
        {
            List<CatalogCommand> sharers;
            // For example, two menu commands with the same match key each get "Also" followed by
            // the other's title.
            if (sharing.TryGetValue((c.IsTool ? "tool:" : "menu:") + key.Value.MatchKey, out sharers) && sharers.Count > 1)
                note = new ShortcutNote("Also " + string.Join(", ", sharers.Where(o => o.Id != c.Id).Select(o => o.DisplayTitle)), true);
        }
        // Changed means the command has an entry in the cleaned map.
        return new ShortcutRow(c, key, clean.ContainsKey(c.Id), note, pending);
    }

    public ShortcutRow Row(string id)
    {
        // Unknown ids throw here, whereas the edit methods return Refused.
        CatalogCommand command = _catalog.Command(id) ?? throw new ArgumentException("Not a command in the catalog: " + id, nameof(id));
        return MakeRow(command, Sharing(), Map);
    }

    /// <summary>Commands by the key they hold, tool keys and menu keys apart.</summary>
    private Dictionary<string, List<CatalogCommand>> Sharing()
    {
        // The "tool:" and "menu:" prefixes keep a tool key and a menu key with the same match key
        // from counting as shared.
        Dictionary<string, List<CatalogCommand>> sharing = new Dictionary<string, List<CatalogCommand>>(StringComparer.Ordinal);
        foreach (CatalogCommand c in _catalog.Commands)
        {
            KeySpec? key = _catalog.Effective(c, _map);
            if (key == null) continue;
            string slot = (c.IsTool ? "tool:" : "menu:") + key.Value.MatchKey;
            List<CatalogCommand> list;
            if (!sharing.TryGetValue(slot, out list))
            {
                list = new List<CatalogCommand>();
                sharing[slot] = list;
            }
            list.Add(c);
        }
        return sharing;
    }

    public IReadOnlyList<ShortcutRowGroup> Rows(string query = "")
    {
        Dictionary<string, List<CatalogCommand>> sharing = Sharing();
        IReadOnlyDictionary<string, string> clean = Map;
        string q = query.Trim();
        List<string> groups = new List<string>();
        // Group order follows the first listed non-tool command of each group; "Tool keys" is
        // added last, and only commands whose Group equals that name appear under it.
        foreach (CatalogCommand c in _catalog.Commands.Where(Listed))
            if (!c.IsTool && !groups.Contains(c.Group)) groups.Add(c.Group);
        groups.Add("Tool keys");
        List<ShortcutRowGroup> result = new List<ShortcutRowGroup>();
        foreach (string name in groups)
        {
            List<ShortcutRow> rows = _catalog.Commands
                .Where(Listed)
                .Where(c => c.Group == name)
                .Select(c => MakeRow(c, sharing, clean))
                .ToList();
            // When the group name itself matches the query, the whole group is kept unfiltered.
            if (q.Length > 0 && !name.Contains(q, StringComparison.OrdinalIgnoreCase))
                rows = rows.Where(r => Matches(r, q)).ToList();
            // Groups left empty by the filter are dropped.
            if (rows.Count > 0) result.Add(new ShortcutRowGroup(name, rows));
        }
        return result;
    }

    private static bool Matches(ShortcutRow r, string q)
    {
        bool Has(string s)
        {
            return s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        // Command text is checked first; key text is searched only when the row has a key, pending
        // or effective.
        if (Has(r.Command.Title) || Has(r.Command.Menu) || Has(r.Command.Aka)) return true;
        KeySpec? key = r.Key;
        if (key == null) return false;
        return Has(key.Value.Display) || Has(key.Value.Spoken) || Has(key.Value.Spec);
    }
}
