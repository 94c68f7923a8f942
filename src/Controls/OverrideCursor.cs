/*
 * Sets the application-wide mouse cursor for the lifetime of an instance, keeping nested instances
 * on one shared stack.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace TormeRa.Controls
{
	public class OverrideCursor : IDisposable
	{
		private static Stack<Cursor> stack = new Stack<Cursor>();

		public OverrideCursor(Cursor changeToCursor)
		{
			OverrideCursor.stack.Push(changeToCursor);
			if (Mouse.OverrideCursor != changeToCursor)
			{
				Mouse.OverrideCursor = changeToCursor;
			}
		}

		public void Dispose()
		{
			OverrideCursor.stack.Pop();
			// After the pop, the previous entry comes back, or null if the stack is empty. For
			// example, with Wait then Arrow pushed, disposing Arrow restores Wait.
			Cursor cursor = (OverrideCursor.stack.Count <= 0) ? null : OverrideCursor.stack.Peek();
			if (cursor != Mouse.OverrideCursor)
			{
				Mouse.OverrideCursor = cursor;
			}
		}
	}
}
