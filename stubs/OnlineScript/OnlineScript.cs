// Stand-in for the online scripts that talk to bank servers, compiled into the program. It holds only
// what the program's start sets up: the callbacks of partner editions.
using System;
using System.Collections.Generic;

namespace Galvira.FinModel
{
	/// <summary>What a partner edition hooks into online scripts.</summary>
	public interface IOnlineScriptCallback
	{
	}

	public class OnlineScript
	{
		/// <summary>The callbacks every online script calls, added at start.</summary>
		public static List<IOnlineScriptCallback> Callbacks { get; } = new List<IOnlineScriptCallback>();
	}
}
