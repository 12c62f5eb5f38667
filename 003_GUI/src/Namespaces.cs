// Namespaces that the GUI's files name in a using directive; nothing the GUI calls is in them.
namespace SGN
{
}

namespace GUI.CsSettings
{
}
