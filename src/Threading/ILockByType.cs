/*
 * Derives the key name of the lock on a value of a lock type.
 */
namespace QuaraNo.Common.Threading;

public interface ILockByType<TK> where TK : struct {
	string GetMessageType (Type lockType, TK lockValue);
}
