/*
 * Runs a subclass's work between a start log entry and an end log entry, and writes an error log
 * entry when the work throws. The log calls share one start time and read their metadata from the
 * first six arguments.
 */
using System;
using System.Windows.Forms;
using BasicLib.Util;

namespace Utils
{
    public abstract class ExternalProcess
    {
        protected abstract void Function(string[] args);

        public void Run(string[] args, bool debug)
        {
            var startTime = DateTime.Now;
            // Arguments are positional: output file, folder, job id, processor, command and work
            // type name. An empty command argument is replaced by the whole argument array joined
            // with spaces.
            StreamHandler.StartLog(args[0] /*outfile*/, args[1] /*folder*/, int.Parse(args[2]) /*jobid*/, args[3] /*processor*/, String.IsNullOrEmpty(args[4]) ? StringUtils.Concat(" ", args) : args[4] /*command*/,
                (WorkType) Enum.Parse(typeof (WorkType), args[5]) /*worktype*/, startTime);
            // Debug mode calls the work without the catch block, so an exception skips the error
            // log and message box. In either mode an exception propagates and EndLog is not
            // reached.
            if (debug) Function(args);
            else
            {
                try
                {
                    Function(args);
                }
                catch (Exception e)
                {

                    StreamHandler.ErrorLog(args[0] /*outfile*/, args[1] /*folder*/, int.Parse(args[2]) /*jobid*/, args[3] /*processor*/, String.IsNullOrEmpty(args[4]) ? StringUtils.Concat(" ", args) : args[4] /*command*/,
                        (WorkType)Enum.Parse(typeof(WorkType), args[5]) /*worktype*/, startTime, DateTime.Now, e.Message);
                    if (!BuildType.clusterVersion) MessageBox.Show(e.ToString());
                    throw;
                }
            }

            StreamHandler.EndLog(args[0] /*outfile*/, args[1] /*folder*/, int.Parse(args[2]) /*jobid*/, args[3] /*processor*/, String.IsNullOrEmpty(args[4]) ? StringUtils.Concat(" ", args) : args[4] /*command*/,
                (WorkType)Enum.Parse(typeof(WorkType), args[5]) /*worktype*/, startTime, DateTime.Now);
        }
    }
}
