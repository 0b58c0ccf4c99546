/*
 * Status codes, starting at zero for a sent message, that SendMessage returns as integers.
 */
using System;

namespace Drarevik
{
    public enum DrarevikStatusEnum
    {
        MessageSent = 0,
        ArgumentMissing,
        InvalidUsernameOrPassword,
        TimeoutException,
        ConnectionException,
        Unknown1881Exception,
        UnknownException
    }
}
