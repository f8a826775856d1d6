using System;

namespace PelnoZa.Client.Common.Http
{
	/// <summary>
	///   Event arguments that indicate a service's return
	///   value has been updated.
	/// </summary>
	public class ServiceValueUpdatedEventArgs<TResult> : EventArgs
	{
		/// <summary>
		/// NewValue is set only here; PreviousValue stays publicly settable after construction.
		/// </summary>
		public ServiceValueUpdatedEventArgs(TResult previousValue, TResult newValue)
		{
			PreviousValue = previousValue;
			NewValue = newValue;
		}

		/// <summary>
		///   Previous value.
		/// </summary>
		public TResult PreviousValue { get; set; }

		/// <summary>
		///   New value.
		/// </summary>
		public TResult NewValue { get; private set; }
	}

}
