using System;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.Commands
{
	public class ErrorMsgException : Exception
	{
        Result _result;
        /// <summary>
        /// result must be non-null, since its ErrorMessage is read first.
        /// </summary>
        public ErrorMsgException(Result result) : base(result.ErrorMessage){
            _result = result;
        }
		public ErrorMsgException(string error) : base(error)
		{
		}

		public ErrorMsgException(string error, Exception inner) : base(error, inner)
		{
		}

		//Added for string.format functionality.
		public ErrorMsgException(string format, params Object[] objs) : base(string.Format(format, objs))
		{
		}

		/// <summary>
		/// The exit code a failure of this kind gives; a kind with its own code overrides it.
		/// </summary>
		public virtual int Code
		{
			get { return Result.GenericErrorCode; }
		}

		public Result ToResult()
		{
            // Only the Result constructor sets _result; the other constructors build a failed
            // result from Message instead.
            if (_result != null) {
                return _result;
            }
			return new Result(Code) { ErrorMessage = Message };
		}
	}
}
