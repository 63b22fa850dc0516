/*
 * Carries either a value of T or the error of a failed operation, held in ReturnBase. Value
 * returns the value or throws the stored error, and implicit conversions let a method return a
 * bare T or a failed non-generic Return where a Return<T> is expected.
 */
using Braretro.Cmd.Commands;
using System;

namespace Braretro.Cmd
{
    public class Return<T> : ReturnBase
    {
        public override object ValueAsObject
        {
            get { return Value; }
        }

        public Return(T success)
        {
            _value = success;
        }

        /// <summary>
        /// The bool is never read; it gives this constructor a signature different from Return(T),
        /// which keeps the two apart even when T is ErrorMsgException.
        /// </summary>
        public Return(ErrorMsgException failed, bool disambiguateOverload)
            : base(failed)
        {
            _value = default(T);
        }

        public static Return<T> Success(T value)
        {
            return new Return<T>(value);
        }

        public static Return<T> Failed(string errorMsg, params object[] args)
        {
            return new Return<T>(new ErrorMsgException(errorMsg, args), true);
        }

        public static Return<T> Failed(string errorMsg)
        {
            return new Return<T>(new ErrorMsgException(errorMsg), true);
        }

        public T Value
        {
            get
            {
                if (IsFailure)
                {
                    throw Error;
                }
                // ReSharper disable once ArrangeThisQualifier
                return this._value;
            }
        }

        public static implicit operator Return<T>(T someValue)
        {
            return new Return<T>(someValue);
        }

        public static implicit operator T(Return<T> success)
        {
            return success.Value;
        }

        /// <summary>
        /// Only a failed Return converts; its error is carried over and the value becomes
        /// default(T).
        /// </summary>
        public static implicit operator Return<T>(Return failed)
        {
            if (failed.IsSuccess)
                throw new InvalidOperationException("Tried to convert successful return to a failed Return<T>");
            return new Return<T>(failed.Error, true);
        }

        public override string ToString()
        {
            var base2 = base.ToString();
            if (IsSuccess)
                base2 = Value.ToString();
            return base2;
        }

        private readonly T _value;
    }
}
