using System;
using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Server.Connector
{
	public struct QueryViewEnumerator<T> : IEnumerator<T>
		where T:class
	{
		private readonly List<T> list;
		private readonly int end;
		private readonly int start;

		private int index;

		internal QueryViewEnumerator(int start, int count, List<T> list)
		{
			this.start = start;
			this.end = (int)Math.Min((long)start + count, list.Count);
			this.index = start - 1;
			this.list = list;
		}

		/// <summary>
		/// Gets the member at the current enumeration position.
		/// </summary>
		public T Current => list[index];

		object IEnumerator.Current => list[index];

		/// <summary>
		/// This method does not do anything.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Attempts to advance to the next member.
		/// </summary>
		/// <returns><see langword="true"/> when successful, otherwise <see langword="false"/> at the end of a sequence.</returns>
		public bool MoveNext()
		{
			var next = index + 1;

			index = next;

			if(next >= end) return false;

			return true;
		}

		/// <summary>
		/// Resets the enumerator back to its starting position.
		/// </summary>
		public void Reset()
			=> index = start - 1;
	}
}
