/*
 * Defines a callback that turns an exception into one chosen reaction option.
 */
using System;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
	public delegate ErrorOption ErrorHandler(Exception e);
	public enum ErrorOption
	{
		None,
		Cancel,
		Retry,
		Skip
	}
}
