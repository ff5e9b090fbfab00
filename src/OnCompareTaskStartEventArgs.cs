using System;

namespace MakeDiffs
{
	/// <summary>
	/// Event args associated with the OnCompareStart event.
	/// </summary>
	internal class OnCompareTaskStartEventArgs : EventArgs
	{
        /// <summary>
        /// Readonly, so the id cannot change while the event passes between handlers.
        /// </summary>
        private readonly Int32 id;

		/// <summary>
		/// Initializes a new instance of the <see cref="OnCompareTaskStartEventArgs"/> class.
		/// </summary>
        public OnCompareTaskStartEventArgs(Int32 id)
		{
            this.id=id;
		}

        public Int32 TaskId => id;
    }
}
