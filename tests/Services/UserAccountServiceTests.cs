/*
 * Member accounts through the registered IUserAccountService over a migrated database: PIN
 * sign-in, the PIN rule, the seat limit of the licence, and the rules that keep an active admin.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AI_CRM.Tests.Services;

public class UserAccountServiceTests
{
    [Fact]
    public async Task A_member_signs_in_with_the_pin_they_were_given()
    {
        // seats: 3 leaves room for the one account this test adds.
        await using var host = await ServiceTestHost.StartAsync(seats: 3);
        await host.InScopeAsync(async sp =>
        {
            var users = sp.GetRequiredService<IUserAccountService>();
            // "12a4" breaks the PIN rule because of its letter, and the account is not added. Four
            // digits and six digits are both accepted below.
            Assert.False((await users.AddUserAsync("佐藤", UserRole.Admin, "12a4")).Success);

            var added = await users.AddUserAsync("佐藤", UserRole.Admin, "2580");
            Assert.True(added.Success);
            // Only the PIN given at creation verifies; a different four-digit PIN fails.
            Assert.True(await users.VerifyPinAsync(added.User!.Id, "2580"));
            Assert.False(await users.VerifyPinAsync(added.User.Id, "0000"));

            // ResetPinAsync replaces the PIN, and the new six-digit PIN verifies.
            Assert.True((await users.ResetPinAsync(added.User.Id, "135790")).Success);
            Assert.True(await users.VerifyPinAsync(added.User.Id, "135790"));
            return 0;
        });
    }

    [Fact]
    public async Task The_last_admin_stays_and_seats_are_counted_by_active_members()
    {
        // A licence of two seats makes the third account the one that overflows.
        await using var host = await ServiceTestHost.StartAsync(seats: 2);
        await host.InScopeAsync(async sp =>
        {
            var users = sp.GetRequiredService<IUserAccountService>();
            // A plain member cannot be added while no admin exists; the same call succeeds once an
            // admin is there.
            Assert.False((await users.AddUserAsync("鈴木", UserRole.Member, "1111")).Success);
            var admin = (await users.AddUserAsync("佐藤", UserRole.Admin, "2222")).User!;
            var member = (await users.AddUserAsync("鈴木", UserRole.Member, "1111")).User!;
            // Two active accounts fill seats: 2, so a third is refused.
            Assert.False((await users.AddUserAsync("高橋", UserRole.Member, "3333")).Success);

            // Neither demoting nor deactivating the only admin is allowed, since either would
            // leave no active admin.
            Assert.False((await users.ChangeRoleAsync(admin.Id, UserRole.Member)).Success);
            Assert.False((await users.DeactivateUserAsync(admin.Id)).Success);

            // Once the member is promoted there is a second admin, and the first can be
            // deactivated.
            Assert.True((await users.ChangeRoleAsync(member.Id, UserRole.Admin)).Success);
            Assert.True((await users.DeactivateUserAsync(admin.Id)).Success);
            // A deactivated account's PIN no longer verifies.
            Assert.False(await users.VerifyPinAsync(admin.Id, "2222"));
            // Deactivation freed a seat: seats count active accounts only, so the account refused
            // earlier now fits.
            Assert.True((await users.AddUserAsync("高橋", UserRole.Member, "3333")).Success);
            return 0;
        });
    }
}
