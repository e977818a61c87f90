// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
// Namespaces the callers import without using anything from them; each needs one type to exist.
namespace Pelvito.Migrant { public static class NamespaceAnchor { } }
namespace Pelvito.Migrant.Hooks { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Core.Extensions { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Core.Structure { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Core.Structure.RegistersCollections { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Debugging { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Network { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.CPU { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.IRQControllers { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.Miscellaneous.Radio { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.Timers { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.UART { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Peripherals.Wireless.Radio154 { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Utilities.Binding { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Utilities.Packets { public static class NamespaceAnchor { } }
namespace Pelvito.Renode.Utilities.RESD { public static class NamespaceAnchor { } }
