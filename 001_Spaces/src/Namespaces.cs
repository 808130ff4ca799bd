// The app's namespaces that its files import without using anything from them yet.
namespace Melritec.Users
{
}

namespace Melritec.SpaceSingleton
{
}

namespace Spaces.Common.HoloToolKit.UnityPlayCommon
{
}

namespace Spaces.Common.Unity
{
}

namespace Spaces.Settings
{
}

namespace Spaces.EditMode
{
}

namespace Spaces.Networking.Shared
{
}

namespace Spaces.Utilities
{
}

namespace Spaces.Movement
{
}

namespace Spaces.Vehicle
{
}

namespace Utilities.Tools
{
}

namespace SyraLix.Heritage
{
}

namespace SyraLix.Multiplayer
{
}

namespace Player
{
}
