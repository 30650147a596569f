// Stand-in for BepInEx (the game's plug-in loader), which no registry serves: the namespace only,
// since src/ names it and uses nothing from it. A namespace needs one type to exist in an assembly.
namespace BepInEx { internal static class NamespaceMarker { } }
