/*
 * Stores the inspector settings of a portal: the target workspace or learning-content identifier,
 * an optional token that separates the content's network room, whether to group players by event,
 * and whether anyone may use it. It holds data only and defines no methods.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	public class Portal : MonoBehaviour
	{
        [Tooltip("The Identifier of the Workspace this portal leads to.")]
        public string workspaceIdentifier;

        [Tooltip("The Identifier of Learning Content (Location Asset Bundle) this portal leads to. Only one of either workspaces or content should be specified.")]
        public string contentIdentifier;

        [Tooltip("On optional, arbitrary string used to distinguish the network room of the content instance.")]
        public string contentInstanceToken;

        [Tooltip("Move player into an instance created for the event user's group.")]
        public bool useEventGrouping = true;

        [Tooltip("When enabled, any user can use this portal. When disabled, only users with explicit access to the target workspace or content can use the portal.")]
        public bool allowPublicAccess = true;
    }
}
