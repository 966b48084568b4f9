/*
 * Keeps one resume note for an interrupted import in "import-progress.json" in app data. Save
 * overwrites the note, and Delete removes it.
 */
using System;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>取り込みの中断再開メモ。</summary>
public sealed class ImportProgressStore : IImportProgressStore
{
    private readonly AppDataJsonFile<ImportProgress> _file;

    public ImportProgressStore(IAppDataPathProvider appDataPath)
    {
        _file = new AppDataJsonFile<ImportProgress>(appDataPath, "import-progress.json");
    }

    public ImportProgress? Load()
    {
        var p = _file.Load();
        // A stored note with any Version other than 1 is ignored, so Load returns null.
        return (p is not null && p.Version == 1) ? p : null;
    }

    public void Save(ImportProgress progress) => _file.Save(progress);

    public void Delete() => _file.Delete();
}
