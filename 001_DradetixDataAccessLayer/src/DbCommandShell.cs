/*
 * Wraps any IDbCommand and forwards every member to it. The three Execute calls are also timed,
 * and the start and end times are passed to an overridable ReportExecutionTime hook.
 * GetUnderlyingCommand hands the wrapped command out and stops the finalizer from disposing it.
 * Dispose always disposes the target and suppresses finalization.
 */
using System;
using System.Data;

namespace Dradetix.DataAccessLayer
{
    public class DbCommandShell : IDbCommand, IDbCommandShellUnderlier
    {
        /// <summary>
        /// Only the finalizer consults this flag; an explicit Dispose ignores it.
        /// </summary>
        private bool mDoNotDispose = false;
        private IDbCommand mTarget;

        public DbCommandShell(IDbCommand target)
        {
            mTarget = target;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and skips disposal once the target has been
        /// handed out.
        /// </summary>
        ~DbCommandShell()
        {
            if (mTarget != null && !mDoNotDispose)
                mTarget.Dispose();
            mTarget = null;
        }

        /// <summary>
        /// After this call the caller owns the command's lifetime as far as finalization is
        /// concerned.
        /// </summary>
        public IDbCommand GetUnderlyingCommand()
        {
            mDoNotDispose = true;
            return mTarget;
        }

        public void Cancel()
        {
            mTarget.Cancel();
        }


        public string CommandText
        {
            get
            {
                return mTarget.CommandText;
            }
            set
            {
                mTarget.CommandText = value;
            }
        }

        public int CommandTimeout
        {
            get
            {
                return mTarget.CommandTimeout;
            }
            set
            {
                mTarget.CommandTimeout = value;
            }
        }

        public CommandType CommandType
        {
            get
            {
                return mTarget.CommandType;
            }
            set
            {
                mTarget.CommandType = value;
            }
        }

        public IDbConnection Connection
        {
            get
            {
                return mTarget.Connection;
            }
            set
            {
                mTarget.Connection = value;
            }
        }

        /// <summary>
        /// Any exception from the hook is written to the console and swallowed, so reporting never
        /// changes the outcome of a database call.
        /// </summary>
        private void DoReportExecutionTime(DateTime start, DateTime end)
        {
            try
            {
                ReportExecutionTime(start, end);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "Exception on reporting DB Performance: " +
                    ex.ToString()
                );
            }
        }

        /// <summary>
        /// The default does nothing; subclasses override it to record timings.
        /// </summary>
        protected virtual void ReportExecutionTime(DateTime start, DateTime end)
        {
        }

        public IDbDataParameter CreateParameter()
        {
            return mTarget.CreateParameter();
        }

        public int ExecuteNonQuery()
        {
            DateTime start = DateTime.Now;
            // End starts out equal to start, so a call that throws is reported with roughly zero
            // duration.
            DateTime end = DateTime.Now;
            try
            {
                int i = mTarget.ExecuteNonQuery();
                end = DateTime.Now;
                return i;
            }
            finally
            {
                // In a finally block, so failed executions are reported too.
                DoReportExecutionTime(start, end);
            }
        }

        /// <summary>
        /// Timing covers only the call that opens the reader, not the later reading of rows.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;
            IDataReader reader = null;
            try
            {
                reader = mTarget.ExecuteReader(behavior);
                end = DateTime.Now;
            }
            finally
            {
                DoReportExecutionTime(start, end);
            }
            return reader;
        }


        /// <summary>
        /// Times the call the same way as the overload that takes a behavior argument.
        /// </summary>
        public IDataReader ExecuteReader()
        {
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;
            IDataReader reader = null;
            try
            {
                reader = mTarget.ExecuteReader();
                end = DateTime.Now;
            }
            finally
            {
                DoReportExecutionTime(start, end);
            }
            return reader;
        }

        /// <summary>
        /// Times the call the same way as the other Execute methods.
        /// </summary>
        public object ExecuteScalar()
        {
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;
            object o = null;
            try
            {
                o = mTarget.ExecuteScalar();
                end = DateTime.Now;
            }
            finally
            {
                DoReportExecutionTime(start, end);
            }
            return o;
        }


        public IDataParameterCollection Parameters
        {
            get { return mTarget.Parameters; }
        }

        public void Prepare()
        {
            mTarget.Prepare();
        }

        public override string ToString()
        {
            return mTarget.ToString();
        }

        public IDbTransaction Transaction
        {
            get
            {
                return mTarget.Transaction;
            }
            set
            {
                mTarget.Transaction = value;
            }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get
            {
                return mTarget.UpdatedRowSource;
            }
            set
            {
                mTarget.UpdatedRowSource = value;
            }
        }

        public void Dispose()
        {
            // Finalization is suppressed before the target is disposed, so the finalizer never
            // runs afterward.
            GC.SuppressFinalize(this);
            mTarget.Dispose();
        }
    }
}
