/*
 * Implements the stack log service by writing each message to Rhino's command line.
 */
using syrarix.Data.Interfaces;
using Rhino;

namespace syrarix.Services
{
    public class RhinoStackLogger : IStackLogService
    {
        public void Log(string message)
        {
            RhinoApp.WriteLine(message);
        }
    }
}
