/*
 * Runs a lambda whose body is a single method call, times it with a Stopwatch and logs the called
 * method's declaring type and name at debug level. The body must be a direct call such as () =>
 * x.Load(), because the log reads that call's MethodInfo.
 */
namespace Braretro.Cmd;

using System;
using System.Diagnostics;
using System.Linq.Expressions;
using global::Braretro.Common.Logging;

public class TimedAction
{
    public static T Run<T>(Expression<Func<T>> exp)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        var expression = exp.Body as MethodCallExpression;
        // The expression is compiled inside the timed span, so the logged time includes compile
        // time.
        T retVal = exp.Compile()();
        stopwatch.Stop();
        LogManager.Current.Trace(
            LogManager.TraceLevel.Debug,
            "'{0}.{1}' took [{2}] to execute",
            expression.Method.DeclaringType.Name,
            expression.Method.Name,
            Util.GetFormatForElapsedTime(stopwatch.ElapsedMilliseconds)
        );
        return retVal;
    }

    public static void Run(Expression<Action> exp)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        var expression = exp.Body as MethodCallExpression;

        exp.Compile()();
        stopwatch.Stop();
        LogManager.Current.Trace(
            LogManager.TraceLevel.Debug,
            "'{0}.{1}' took [{2}] to execute",
            expression.Method.DeclaringType.Name,
            expression.Method.Name,
            Util.GetFormatForElapsedTime(stopwatch.ElapsedMilliseconds)
        );
    }
}
