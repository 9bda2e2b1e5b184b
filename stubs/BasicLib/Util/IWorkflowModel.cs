// Stand-in for BasicLib.Util.IWorkflowModel of the maker's library, which can't be had: what a
// window that edits a workflow's settings asks of the workflow: its global parameters and a new
// set of the parameters of one group of files.
using BasicLib.Param;

namespace BasicLib.Util
{
	public interface IWorkflowModel
	{
		Parameters GetParameters();
		Parameters GetGroupParameters();
	}
}
