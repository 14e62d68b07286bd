using System;
using System.Linq;

namespace LLMAccess.Tools
{
    public class ConsoleShellTool
    {


        private BelroMex.General.TempCache<string, ConsoleShellManager>? mShellCache = null;


        public ConsoleShellTool( int defaultShellLengthInMinutes )
        {
            mShellCache = new BelroMex.General.TempCache<string, ConsoleShellManager>( "Console_Shell_Session" );
            DefaultShellLengthInMinutes = defaultShellLengthInMinutes; 
            mShellCache.DefaultDuration = TimeSpan.FromMinutes(defaultShellLengthInMinutes); 
        }

        public int DefaultShellLengthInMinutes { get; private set; }



        [LLMToolMethod("CreateShellSession", "This tool creates an interactive console session that the AI can interact with.  Once the session is created, you can continue to interact with it by " +
            "using the SendCommandToConsoleShell and ReadScreenFromConsoleShell tools.  This function returns a SessionID that you use in those subsequent function calls.  You are free to open " +
            "multiple sessions.  Sessions will retain their state between calls.")]
        public string CreateShellSession() 
        {
            var accessID = Guid.NewGuid().ToString();
            var shell = new ConsoleShellManager("cmd.exe"); 
            shell.Start();
            mShellCache.Cache( accessID, shell ); 
            return accessID; 
        }


        [LLMToolMethod("SendCommandToConsoleShell", "This will send any command you give it to the previously opened Console Shell (done via a prior to call to CreateShellSession).  " +
            "You will need to pass the SessionID returned from that prior call to CreateShellSession, the command line, and finally an integer that represents how long to wait (in milliseconds) after the command was " +
            "sent, before reading the output of the console.  The output that happens between issing the command and the waitTimeInMS is returned to you at the end of this call." +
            "The output that happens between issing the command and the waitTimeInMS is returned to you at the end of this call.  This wait time is unconditional as the shell has no way to know when the command completes.  " +
            "It is better to use small wait times and use repeated calls to ReadScreenFromConsoleShell to monitor for execution complete rather than using a long wait time on the send.\r\n" +
            "Before using this tool you should read the full instructions here: https://docs.example/instructions/sendcommandtoconsoleshell.md")]
        public string SendCommand(
            [LLMToolMethodParameter("The SessionID of the console shell that was returned from prior call to CreateShellSession")] string sessionId,
            [LLMToolMethodParameter("The command you wish to submit to the shell")] string commandLine, 
            [LLMToolMethodParameter("The amount of time, in milliseconds, that the system waits to read the buffer of output after the command was sent.")] int waitTimeInMS ) 
        {
            var result = ""; 
            var shell = mShellCache.GetItem( sessionId ); 

            if( shell == null ) 
            {
                result = string.Format( "Error: {0} is not valid.  Its possible this shell was closed due to inactivity.  Shell's are held at least {1} minute(s) after last use.", sessionId, DefaultShellLengthInMinutes ); 
            }
            else 
            {
                shell.SendLine(commandLine);            // sends a command line.
                System.Threading.Thread.Sleep(waitTimeInMS);   // wait for a return, but not too long
                result = shell.ReadLastLinesAsMarkdown(25,true); 
            }
            return result;
        }


        [LLMToolMethod("ReadScreenFromConsoleShell", "This function will read in a variable number of more recent lines from the output of a console window created via the CreateShellSession call.  " +
            "This is useful when a command issued is long running and you want to check back and look at its progress.  The waitTimeInMS is the number of milliseconds the system will wait after getting the request from the AI " +
            "to physically reading the buffer.  So if you have a process that you think will take 20 seconds to run, you might issue a ReadScreenFromConsoleShell with a waittimeInMS of 21000 (a little extra room never hurts) " +
            "so that the system will wait 21 seconds before reading the buffer and returning that to you.  The number of lines is from the current end of buffer back toward the top of buffer.  Passing a value of 100 will retrieve " +
            "the last 100 lines written to the console.")]
        public string ReadScreen(
            [LLMToolMethodParameter("The SessionID of the console shell that was returned from prior call to CreateShellSession")] string sessionId,
            [LLMToolMethodParameter("This tells the system to pull the most recent 'numberOfLines' from the buffer")] int numberOfLines,
            [LLMToolMethodParameter("The amount of time, in milliseconds, that the system waits to read the buffer of output after receiving your request to read the buffer")] int waitTimeInMS)
        {
            var result = "";
            var shell = mShellCache.GetItem(sessionId);

            if (shell == null)
            {
                result = string.Format("Error: {0} is not valid.  Its possible this shell was closed due to inactivity.  Shell's are held at least {1} minute(s) after last use.", sessionId, DefaultShellLengthInMinutes);
            }
            else
            {
                System.Threading.Thread.Sleep(waitTimeInMS);   // wait for a return, but not too long
                result = shell.ReadLastLinesAsMarkdown(numberOfLines, true);
            }
            return result;
        }
    }

}
