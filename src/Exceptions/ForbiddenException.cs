/*
 * An exception that carries an HTTP 403 Forbidden status and a fixed message, with optional
 * details from the caller.
 */
using System.Net;
using BraviNor.Base.Interfaces;

namespace BraviNor.Base.Exceptions
{
	public class ForbiddenException : BaseException, IException
	{
		public ForbiddenException()
		{
			Status = HttpStatusCode.Forbidden;
			Message = "Forbidden.";
		}

		public ForbiddenException(string details)
		{
			Status = HttpStatusCode.Forbidden;
			Message = "Forbidden.";
			Details = details;
		}
	}
}
