/*
 * Collects per-item results, successful values and failures, under one overall result. When the
 * list as a whole was created failed, Value, Failures and HasFailures throw its error; otherwise
 * Value and Failures filter the item results.
 */
using Braretro.Cmd.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd
{
    public class ReturnList<T> : ReturnBase
    {
        public ReturnList(ErrorMsgException failed)
            :base(failed)
        {
        }

        public ReturnList() { }

        /// <summary>
        /// A deferred query over the live list, so items added after reading Value still appear
        /// when it is enumerated.
        /// </summary>
        public IEnumerable<T> Value
        {
            get
            {
                if (IsFailure)
                {
                    throw Error;
                }

                // ReSharper disable once ArrangeLambdaBodyBraces
                return _returns.Where(r => r.IsSuccess).Select(r => r.Value);
            }
        }

        public IEnumerable<Return<T>> Failures
        {
            get
            {
                if (IsFailure)
                {
                    throw Error;
                }

                // ReSharper disable once ArrangeLambdaBodyBraces
                return _returns.Where(r => r.IsFailure);
            }
        }

        public bool HasFailures {  get { return Failures.Any(); } }

        private readonly List<Return<T>> _returns = new List<Return<T>>();

        public void Add(T success)
        {
            _returns.Add(Return.Success(success));
        }

        /// <summary>
        /// The implicit conversion to Return&lt;T&gt; throws InvalidOperationException when the
        /// given Return is successful.
        /// </summary>
        public void Add(Return failed)
        {
            _returns.Add(failed);
        }

        public static implicit operator ReturnList<T>(Return failed)
        {
            if (failed.IsSuccess)
                throw new InvalidOperationException("Tried to convert a successful return to failed ReturnList");
            return new ReturnList<T>(failed.Error);
        }
    }
}
