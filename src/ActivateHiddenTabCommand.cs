using EnvDTE;

namespace TabsStudioSingleRow
{
}
