/*
 * Immutable record holding a signed-in user's name, account number and balance.
 */
namespace RedDiamondBankWin.Services;

public record ApiUser(string Username, string AccountNumber, decimal Balance);
