/*
 * Holds the signed-in account in memory and raises CurrentUserChanged whenever it changes, so
 * listeners can refresh. IsAdmin and IsSignedIn are derived from that one field, and both are
 * false when nobody is signed in.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class CurrentUserService : ICurrentUserService
{
    private UserAccount? _currentUser;

    public UserAccount? CurrentUser => _currentUser;

    public bool IsAdmin => _currentUser is not null && _currentUser.Role == UserRole.Admin;

    public bool IsSignedIn => _currentUser is not null;

    public event EventHandler? CurrentUserChanged;

    public void SignIn(UserAccount user)
    {
        ArgumentNullException.ThrowIfNull(user);
        _currentUser = user;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SignOut()
    {
        // Signing out while already signed out does nothing and raises no event, whereas SignIn
        // always raises the event, even for the same user.
        if (_currentUser is null)
        {
            return;
        }
        _currentUser = null;
        CurrentUserChanged?.Invoke(this, EventArgs.Empty);
    }
}
