/*
 * Declares a logging contract: three levels that take an exception plus a message, and two that
 * take a message only.
 */
using System;

namespace ValsaVio.Diagnostics
{
    public interface ILogStuff
    {
        void Fail(Exception inner, String message);
        void Warn(Exception inner, String message);
        void Info(Exception inner, String message);
        void Debug(String message);
        void Log(String message);


    }
}
