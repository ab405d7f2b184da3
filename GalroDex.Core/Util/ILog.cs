/*
 * Logging contract with info, warning and error levels; errors may carry an exception.
 */
using System;

namespace GalroDex.Core.Util;

public interface ILog
{
    void Info(string msg);
    void Warn(string msg);
    void Error(string msg, Exception? e = null);
}
