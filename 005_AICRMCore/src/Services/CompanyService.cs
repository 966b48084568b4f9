/*
 * Passes every call straight to the injected company repository and returns its result unchanged,
 * so lookup, search, create, update, delete and find-or-create by name behave exactly as that
 * repository does.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class CompanyService : ICompanyService
{
    private readonly ICompanyRepository _repository;

    public CompanyService(ICompanyRepository repository)
    {
        _repository = repository;
    }

    public async Task<IEnumerable<Company>> GetAllAsync() => await _repository.GetAllAsync();

    public async Task<IEnumerable<Company>> SearchAsync(string keyword) => await _repository.SearchAsync(keyword);

    public async Task<Company?> GetByIdAsync(int id) => await _repository.GetByIdAsync(id);

    public async Task<Company> CreateAsync(Company company) => await _repository.AddAsync(company);

    public async Task<Company> UpdateAsync(Company company) => await _repository.UpdateAsync(company);

    public async Task DeleteAsync(int id) => await _repository.DeleteAsync(id);

    /// <summary>
    /// Card import calls this with a trimmed company name, so one card's company text resolves to a
    /// single company row.
    /// </summary>
    public async Task<Company> GetOrCreateAsync(string name) => await _repository.GetOrCreateAsync(name);
}
