using System.Windows;
using System.Windows.Controls;
using TabsStudioExt;

namespace TabsStudioSingleRow
{
}
