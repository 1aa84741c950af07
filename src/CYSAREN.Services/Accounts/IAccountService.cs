/*
 * Declares the account contract: the current user and user list, user creation and update with
 * results, saving, and asynchronous sign-in, sign-up and sign-out.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Accounts;

public interface IAccountService
{
    User CurrentUser { get; }
    IReadOnlyList<User> Users { get; }
    Task<User> CreateUserAsync(string name, string taxId = "");
    Task<AccountResult> UpdateUserAsync(User user);
    void Save();
    Task<AccountResult> SignInAsync(string username, string password);
    Task<AccountResult> SignUpAsync(string email, string password, string name, string username, string place = "");
    Task SignOutAsync();
}
