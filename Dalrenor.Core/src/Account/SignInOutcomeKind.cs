/*
 * Lists the six outcome kinds the account code uses for sign-in.
 */
namespace Dalrenor.Core.Account;

public enum SignInOutcomeKind { Exchanged, Rejected, Expired, Replay, Cancelled, Unknown }
