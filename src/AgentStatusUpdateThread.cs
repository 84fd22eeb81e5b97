/*
 * Marks agents as unavailable in the agent data store every five seconds while agents are enabled.
 * The first run is delayed six minutes, but debug builds and QA test runs wait only the
 * five-second interval.
 */
using System;
using QuabeNix.Diagnostics;
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.QA;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
	internal class AgentStatusUpdateThread : ServiceThread
	{
		static readonly TimeSpan ExecuteInterval;
		static readonly TimeSpan DelayStartInterval;

		static AgentStatusUpdateThread()
		{
			ExecuteInterval = TimeSpan.FromSeconds(5);
			DelayStartInterval = TimeSpan.FromMinutes(6);

			if (AppInfo.IsDebug || QAMode.IsRunningTest)
				DelayStartInterval = ExecuteInterval; // skip delay in debug mode
		}

		public AgentStatusUpdateThread() : base(ExecuteInterval, DelayStartInterval)
		{
		}

		[NotNull]
		IAgentDataManager Database => Program.Info.Resolve<IAgentDataManager>();

		protected override bool CanExecute()
		{
			return AgentServer.Current.AreAgentsEnabled;
		}

		protected override void Execute()
		{
			Database.UpdateUnavailableStatus();
		}
	}
}
