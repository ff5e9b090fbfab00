using System;

namespace MakeDiffs
{
	/// <summary>
	/// Event args associated with the OnCompareComplete event.
	/// </summary>
	internal class OnCompareTaskCompleteEventArgs : EventArgs
	{
        /// <summary>
        /// Both fields are readonly, so every handler of one raise sees the same task id and the
        /// same outcome.
        /// </summary>
        private readonly Int32 id;
		/// <summary>
		/// True marks the task as failed; false is a normal completion.
		/// </summary>
		private readonly Boolean failed;

		/// <summary>
		/// Initializes a new instance of the <see cref="OnCompareTaskCompleteEventArgs"/> class.
		/// </summary>
		/// <param name="id">Task identifier.</param>
		/// <param name="failed">if set to <c>true</c> [failed].</param>
		public OnCompareTaskCompleteEventArgs(Int32 id, Boolean failed)
		{
			this.id=id;
			this.failed = failed;
		}

        /// <summary>
        /// Получить идентификатор задачи.
        /// </summary>
        /// <value>Идентификатор.</value>
        public Int32 TaskId =>id;

        /// <summary>
        /// Gets a value indicating whether this <see cref="OnCompareTaskCompleteEventArgs"/> is failed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if failed; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsFailed => failed;
    }
}
