/*
 * Buffers commands until they are due as a batch: when marked ready, at five commands, or three
 * server-time units after the first timed command. Reset starts a fresh list and clears both the
 * start time and the flag.
 */
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics;
using System.Collections.Generic;

namespace Princess.Game.Server.Veltanor
{
	public class Queue
	{
		private const int MAX_SIZE = 5;
		private const ulong MAX_WAIT_TIME = 3;

		public bool MarkedAsReady { get; set; }

		private ulong startTime;
		private List<ICommand> commands;


		public Queue()
		{
			this.Reset();
		}

		public void Reset()
		{
			commands = new List<ICommand>();
			startTime = 0;
			MarkedAsReady = false;
		}

		public void Add(ICommand command, ulong commandTime)
		{
			// Only the first nonzero time sets the start: times 10 then 12 keep it at 10, so
			// IsReady(13) returns true.
			if (startTime == 0 && commandTime > 0)
			{
				startTime = commandTime;
			}

			commands.Add(command);
		}

		public bool IsReady(ulong serverTime)
		{
			if (commands.Count == 0)
			{
				return false;
			}

			if (MarkedAsReady || commands.Count >= MAX_SIZE || serverTime - startTime >= MAX_WAIT_TIME)
			{
				return true;
			}

			return false;
		}

		public Batch ToBatch()
		{
			var batch = new Batch
			{
				Commands = commands
			};

			return batch;
		}

		public int Count
		{
			get
			{
				return commands != null ? commands.Count : 0;
			}
		}
	}
}
