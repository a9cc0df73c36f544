using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Resources {
	internal partial class ResourceManager {
		/// <summary>What the manager keeps of a transfer job: the command that made a manual job.</summary>
		public interface IResourceTransferJobMembers {
			CommandID? ManualID { get; set; }
		}
	}
}
