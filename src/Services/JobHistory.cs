/*
 * Keeps the job history in memory as an observable list and writes the whole list back to one JSON
 * file after each Add, Remove or Clear. The constructor loads that file when it exists, so a new
 * instance sees earlier changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using ImageResolver.Models;

namespace ImageResolver.Services;

// The job history, newest first, kept in one JSON file.
public class JobHistory
{
    readonly string _path;

    public ObservableCollection<JobRecord> Records { get; } = new();

    public JobHistory(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        foreach (var record in JsonSerializer.Deserialize<List<JobRecord>>(File.ReadAllText(path)) ?? new())
            Records.Add(record);
    }

    public void Add(JobRecord record)    { Records.Insert(0, record); Save(); }
    public void Remove(JobRecord record) { Records.Remove(record);    Save(); }
    public void Clear()                  { Records.Clear();           Save(); }

    void Save()
    {
        // The parent folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        File.WriteAllText(_path, JsonSerializer.Serialize(Records));
    }
}
