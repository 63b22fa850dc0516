/*
 * Implements a success-or-error result. ReturnBase holds an optional ErrorMsgException and treats
 * a null error as success, and Return adds factories for success and failure. The extension
 * methods chain results so that a failure skips the remaining steps, and having Select and
 * SelectMany also lets C# query syntax run over Return<T> values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Braretro.Cmd.Commands;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd
{
    public class ReturnBase
    {
        public bool IsFailure { get { return !IsSuccess; } }
        public bool IsSuccess { get { return Error == null; } }
        /// <summary>
        /// Reads Error.Message, so it is meant for failures only, since Error is null on success.
        /// </summary>
        public string ErrorMsg { get { return Error.Message; } }
        public ErrorMsgException Error { get; private set; }

        /// <summary>
        /// On failure the stored exception is thrown. The base holds no value, so success yields
        /// null here.
        /// </summary>
        public virtual object ValueAsObject
        {
            get
            {
                if (IsFailure)
                    throw Error;

                return null;
            }
        }

        protected ReturnBase()
        {
            Error = null;
        }

        protected ReturnBase(ErrorMsgException eme)
        {
            Error = eme;
        }

        public Result ToResult()
        {
            if (this.IsSuccess)
            {
                return Result.Success();
            }
            else
            {
                return this.Error.ToResult();
            }
        }

        public Return AsFailed()
        {
            if (IsSuccess)
                throw new InvalidOperationException("Tried to convert success into failed");
            return Return.Failed(Error);
        }

        /// <summary>
        /// Reuses the non-generic failure, which is converted to Return&lt;T&gt; on return, so the
        /// same error object carries over.
        /// </summary>
        public Return<T> AsFailed<T>()
        {
            return AsFailed();
        }

        public override string ToString()
        {
            if (IsSuccess)
                return "Success";
            return string.Format(Resources.Command_ErrorFormat1, ErrorMsg);
        }
    }

    public class Return
        : ReturnBase
    {
        public static Return<T> Success<T>(T theReturn)
        {
            return new Return<T>(theReturn);
        }

        protected Return() { }

        public Return(ErrorMsgException eme)
            : base(eme)
        {
        }

        public static Return Success()
        {
            return new Return();
        }

        public static Return Failed(string errorMsg, params object[] args)
        {
            return new Return(new ErrorMsgException(errorMsg, args));
        }

        public static Return Failed(string errorMsg)
        {
            return new Return(new ErrorMsgException(errorMsg));
        }

        public static Return Failed(ErrorMsgException eme)
        {
            return new Return(eme);
        }

        /// <summary>
        /// Merges a list of return values into one Return if any entry contains failure, 
        /// then the fist failure is returned as the return value.
        /// Otherwise, a success return is returned with all of the return value in the paramters
        /// stored as a sequence.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="returns"></param>
        /// <returns></returns>
        public static Return<IEnumerable<T>> Collect<T>(IEnumerable<Return<T>> returns)
        {
            // Copying into a list enumerates the input once. The first failure in input order
            // wins, so with failures at positions 2 and 3 the one at 2 is returned. On success the
            // values are read from the list lazily when the sequence is enumerated.
            List<Return<T>> rets = new List<Return<T>>(returns);
            var failures = rets.Where(i => i.IsFailure);
            if (failures.Any())
            {
                return failures.First().AsFailed();
            }

            return Return.Success(rets.Select(r => r.Value));
        }
    }

    public static class ReturnExtensions
    {
        public static Return<TOut> Select<TIn, TOut>(this Return<TIn> source, Func<TIn, TOut> transform)
        {
            // A failure is passed through without calling transform. Otherwise the transform's
            // plain result is converted to a successful Return<TOut>.
            if (source.IsFailure)
                return source.AsFailed(); 

            return transform(source.Value);
        }

        public static Return<TOut> SelectMany<TIn, TOut>(this Return<TIn> source, Func<TIn, Return<TOut>> transform)
        {
            // Unlike Select, the transform returns a Return itself, so a failure produced by the
            // transform is passed on unchanged.
            if (source.IsFailure)
                return source.AsFailed();

            return transform(source.Value);
        }
    }
}
