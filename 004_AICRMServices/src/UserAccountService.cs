/*
 * Member accounts for the team screen and the login window. PINs are kept only as PinHasher hashes.
 * Adding checks the name, a PIN of four or more digits and the seat limit (the licence's seats, 3
 * when it reports fewer than one, as the team screen shows). Deactivating keeps the row and frees
 * the seat. The rules keep at least one active admin: nobody changes their own role, and the last
 * active admin can be neither demoted nor deactivated; the first member must be an admin.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;
using AI_CRM.Core.Services;

namespace AI_CRM.Services;

/// <summary>メンバー（ログインユーザー）の追加・停止・役割変更・暗証番号の管理。</summary>
public class UserAccountService : IUserAccountService
{
    private const int DefaultSeats = 3;
    private const string LastAdminMessage = "管理者が 1 人もいなくなるため、変更できません。先に別のメンバーを管理者にしてください。";

    private readonly IUserAccountRepository _repository;
    private readonly ILicenseService _license;
    private readonly ICurrentUserService _currentUser;

    public UserAccountService(IUserAccountRepository repository, ILicenseService license, ICurrentUserService currentUser)
    {
        _repository = repository;
        _license = license;
        _currentUser = currentUser;
    }

    public async Task<bool> VerifyPinAsync(Guid userId, string pin)
    {
        var user = await _repository.GetByIdAsync(userId);
        return user is { IsActive: true } && PinHasher.Verify(pin, user.PinHash, user.PinSalt);
    }

    public async Task<UserOperationResult> AddUserAsync(string displayName, UserRole role, string pin)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return UserOperationResult.Fail("お名前を入力してください。");
        if (!IsValidPin(pin)) return UserOperationResult.Fail("暗証番号は 4 桁以上の数字で入力してください。");

        var active = (await _repository.GetAllAsync()).ToList();
        var seats = _license.GetStatus().Seats;
        var limit = seats >= 1 ? seats : DefaultSeats;
        if (active.Count >= limit)
            return UserOperationResult.Fail($"契約席数（{limit} 席）に達しています。利用していないメンバーを停止するか、席数を増やしてください。");
        if (role != UserRole.Admin && !active.Any(u => u.Role == UserRole.Admin))
            return UserOperationResult.Fail("最初のメンバーは管理者として追加してください。");

        var (hash, salt) = PinHasher.Hash(pin);
        var user = await _repository.AddAsync(new UserAccount
        {
            DisplayName = displayName.Trim(),
            Role = role,
            IsActive = true,
            CreatedAtUtc = DateTime.UtcNow,
            PinHash = hash,
            PinSalt = salt,
        });
        return UserOperationResult.Ok(user);
    }

    public async Task<UserOperationResult> DeactivateUserAsync(Guid userId)
    {
        var user = await _repository.GetByIdAsync(userId);
        if (user is null) return UserOperationResult.Fail("メンバーが見つかりません。");
        if (!user.IsActive) return UserOperationResult.Ok(user);
        if (user.Role == UserRole.Admin && await IsLastActiveAdminAsync(user)) return UserOperationResult.Fail(LastAdminMessage);

        user.IsActive = false;
        return UserOperationResult.Ok(await _repository.UpdateAsync(user));
    }

    public async Task<UserOperationResult> ChangeRoleAsync(Guid userId, UserRole role)
    {
        if (_currentUser.CurrentUser?.Id == userId) return UserOperationResult.Fail("ご自分の役割は変更できません。");
        var user = await _repository.GetByIdAsync(userId);
        if (user is null) return UserOperationResult.Fail("メンバーが見つかりません。");
        if (user.Role == role) return UserOperationResult.Ok(user);
        if (user.Role == UserRole.Admin && user.IsActive && await IsLastActiveAdminAsync(user)) return UserOperationResult.Fail(LastAdminMessage);

        user.Role = role;
        return UserOperationResult.Ok(await _repository.UpdateAsync(user));
    }

    public async Task<UserOperationResult> ResetPinAsync(Guid userId, string pin)
    {
        if (!IsValidPin(pin)) return UserOperationResult.Fail("暗証番号は 4 桁以上の数字で入力してください。");
        var user = await _repository.GetByIdAsync(userId);
        if (user is null) return UserOperationResult.Fail("メンバーが見つかりません。");

        (user.PinHash, user.PinSalt) = PinHasher.Hash(pin);
        return UserOperationResult.Ok(await _repository.UpdateAsync(user));
    }

    private static bool IsValidPin(string? pin) => pin is { Length: >= 4 } && pin.All(char.IsAsciiDigit);

    private async Task<bool> IsLastActiveAdminAsync(UserAccount user) =>
        !(await _repository.GetAllAsync()).Any(u => u.Id != user.Id && u.Role == UserRole.Admin);
}
