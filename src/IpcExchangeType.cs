/*
 * Each value is the type byte written as the second byte of a message.
 */
namespace TCISupportCOMServer
{
    public enum IpcExchangeType : byte
    {
        Unknown = 0,
        Connection = 1,
        Disconnection = 2,
        Transaction = 3,
        Abort = 4
    }
}
