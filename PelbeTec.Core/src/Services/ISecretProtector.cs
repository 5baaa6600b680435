/*
 * A byte-array contract in which Unprotect is meant to reverse Protect.
 */
namespace PelbeTec.Core.Services;

public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
