/*
 * Declares two exception types that carry only a message, so callers can tell the two cases apart
 * by catch clause.
 */
using System;

namespace DalroTo.Interfaces;

public sealed class VpnPermissionDeniedException : Exception
{
    public VpnPermissionDeniedException(string message) : base(message)
    {
    }
}

public sealed class VpnUserFacingException : Exception
{
    public VpnUserFacingException(string message) : base(message)
    {
    }
}
