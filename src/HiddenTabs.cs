using System.Windows;
using System.Windows.Controls;
using EnvDTE;
using TabsStudioExt;

namespace TabsStudioSingleRow
{
}
