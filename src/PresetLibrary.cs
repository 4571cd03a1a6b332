/*
 * The presets saved in one folder, one preset file (name.n31, the XML that EqSettings writes) a
 * preset, with the favourites listed by name in a plain text file beside them. The sessions the
 * window restores for each device are kept in a Sessions folder below it, apart from the presets.
 * Every file is written to a temporary file first and then moved over the old one, so a failed
 * save leaves the previous version whole. A name that is empty, holds a path separator or a
 * character no file name may hold, or is only dots, is refused with IOException, so nothing is
 * written outside the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

sealed class PresetLibrary
{
    const string Extension = ".n31";
    readonly string directory, sessions, favouritesPath;
    readonly List<string> favourites = new List<string>();

    /// <summary>Creates the folder when it does not exist yet and reads the favourites.</summary>
    internal PresetLibrary(string directory)
    {
        this.directory = Path.GetFullPath(directory);
        sessions = Path.Combine(this.directory, "Sessions");
        favouritesPath = Path.Combine(this.directory, "Favourites.txt");
        Directory.CreateDirectory(this.directory);
        if (File.Exists(favouritesPath))
            foreach (string line in File.ReadAllLines(favouritesPath))
                if (line.Length > 0) favourites.Add(line);
    }

    static string FileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim('.').Length == 0
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/' }) >= 0)
            throw new IOException("'" + name + "' cannot be used as a preset name.");
        return name;
    }

    string PresetPath(string name) { return Path.Combine(directory, FileName(name) + Extension); }

    /// <summary>
    /// Writes path through a temporary file beside it: write fills the temporary file, which then
    /// replaces path. When write throws, path is untouched and the temporary file is removed.
    /// </summary>
    static void Write(string path, Action<string> write)
    {
        string temporary = path + ".tmp";
        try
        {
            write(temporary);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal void Save(string name, EqSettings settings)
    {
        Write(PresetPath(name), delegate(string path) { settings.Save(path); });
    }

    internal EqSettings Load(string name) { return EqSettings.Load(PresetPath(name)); }

    /// <summary>
    /// The names of the presets, sorted, that contain text in any case; with favouritesOnly, only
    /// the favourites among them.
    /// </summary>
    internal string[] Find(string text, bool favouritesOnly)
    {
        List<string> names = new List<string>();
        foreach (string file in Directory.GetFiles(directory, "*" + Extension))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 && (!favouritesOnly || IsFavourite(name))) names.Add(name);
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names.ToArray();
    }

    internal bool IsFavourite(string name) { return IndexOfFavourite(name) >= 0; }

    int IndexOfFavourite(string name) { return favourites.FindIndex(delegate(string entry) { return string.Equals(entry, name, StringComparison.OrdinalIgnoreCase); }); }

    /// <summary>Adds name to the favourites, or takes it off when it is one already.</summary>
    internal void Favourite(string name)
    {
        int index = IndexOfFavourite(FileName(name));
        if (index >= 0) favourites.RemoveAt(index);
        else favourites.Add(name);
        SaveFavourites();
    }

    void SaveFavourites()
    {
        Write(favouritesPath, delegate(string path) { File.WriteAllLines(path, favourites.ToArray()); });
    }

    /// <summary>Renames the preset file; a favourite stays a favourite under its new name.</summary>
    internal void Rename(string from, string to)
    {
        File.Move(PresetPath(from), PresetPath(to));
        int index = IndexOfFavourite(from);
        if (index >= 0) { favourites[index] = to; SaveFavourites(); }
    }

    internal void Delete(string name)
    {
        File.Delete(PresetPath(name));
        int index = IndexOfFavourite(name);
        if (index >= 0) { favourites.RemoveAt(index); SaveFavourites(); }
    }

    string SessionPath(string key, string extension) { return Path.Combine(sessions, FileName(key) + extension); }

    internal void SaveSession(string key, EqSettings settings)
    {
        Directory.CreateDirectory(sessions);
        Write(SessionPath(key, Extension), delegate(string path) { settings.Save(path); });
    }

    internal EqSettings ReadSession(string key) { return EqSettings.Load(SessionPath(key, Extension)); }

    /// <summary>Validates the three settings of the session, then writes it as XML.</summary>
    internal void SaveRackSession(string key, RackSession session)
    {
        foreach (EqSettings settings in new[] { session.Current, session.A, session.B }) settings.Validate();
        Directory.CreateDirectory(sessions);
        Write(SessionPath(key, ".rack"), delegate(string path) { using (FileStream file = File.Create(path)) new XmlSerializer(typeof(RackSession)).Serialize(file, session); });
    }

    /// <summary>
    /// Null when no session was saved under key. The file is read as EqSettings.Load reads a
    /// preset, without DTDs, and each of its settings must validate.
    /// </summary>
    internal RackSession ReadRackSession(string key)
    {
        string path = SessionPath(key, ".rack");
        if (!File.Exists(path)) return null;
        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4 * 1024 * 1024 };
        RackSession session;
        using (XmlReader reader = XmlReader.Create(path, settings)) session = (RackSession)new XmlSerializer(typeof(RackSession)).Deserialize(reader);
        foreach (EqSettings state in new[] { session.Current, session.A, session.B }) state.Validate();
        return session;
    }
}
