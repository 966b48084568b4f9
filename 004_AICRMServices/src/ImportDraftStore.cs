/*
 * Keeps one import draft in the app-data JSON file "import-draft.json" so an import that stopped
 * on errors can be continued later.
 */
using System;
using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>取り込みエラーの続き用ドラフト。</summary>
public sealed class ImportDraftStore : IImportDraftStore
{
    private readonly AppDataJsonFile<ImportDraft> _file;

    public ImportDraftStore(IAppDataPathProvider appDataPath)
    {
        _file = new AppDataJsonFile<ImportDraft>(appDataPath, "import-draft.json");
    }

    public ImportDraft? Load()
    {
        var d = _file.Load();
        // A draft whose Version is not 1 is returned as null, the same as a missing file.
        return (d is not null && d.Version == 1) ? d : null;
    }

    public void Save(ImportDraft draft) => _file.Save(draft);

    public void Delete() => _file.Delete();
}
