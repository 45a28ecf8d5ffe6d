// Namespaces that using directives of ZennoRa and ZennoRa.Droid name and that hold no type of
// their own; each gets one empty internal marker so that it exists in the assembly.

namespace DalrodexOfflineLibrary.ExpenseEntry { internal static class NamespaceMarker { } }
namespace Shared { internal static class NamespaceMarker { } }
namespace Utility { internal static class NamespaceMarker { } }
namespace Viewer { internal static class NamespaceMarker { } }
namespace ZennoRa.Abstractions { internal static class NamespaceMarker { } }
namespace ZennoRa.Control { internal static class NamespaceMarker { } }
namespace ZennoRa.Controls { internal static class NamespaceMarker { } }
namespace ZennoRa.Core { internal static class NamespaceMarker { } }
namespace ZennoRa.DalrodexClasses { internal static class NamespaceMarker { } }
namespace ZennoRa.Dalrodex_BC { internal static class NamespaceMarker { } }
namespace ZennoRa.DocumentPages.Controls { internal static class NamespaceMarker { } }
namespace ZennoRa.Minions.Helpers { internal static class NamespaceMarker { } }
namespace ZennoRa.Model { internal static class NamespaceMarker { } }
namespace ZennoRa.Objects { internal static class NamespaceMarker { } }
namespace ZennoRa.PageClasses { internal static class NamespaceMarker { } }
namespace ZennoRa.Reg { internal static class NamespaceMarker { } }
