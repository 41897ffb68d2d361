/*
 * Installs or removes a site's web server mapping by running a jar with the Java runtime found
 * under an install folder that is read from the registry. Each public operation stores the site
 * name, checks that the registry key exists, builds an argument string and runs it through the
 * backend library while holding a named mutex, so commands are serialized among everything that
 * opens that name. The install, Java and jar paths are cached in static fields after the first
 * read. The site name is instance state, set just before the command properties read it.
 */
using System;
using Microsoft.Win32;
using System.Threading;
using MinonexBackendLib;

namespace Minonex.Services.Coldfusion.Backend
{
    /// <summary>
    /// Deriving from MarshalByRefObject means remote callers get a proxy, and the calls run in this
    /// server's process.
    /// </summary>
    public class ColdfusionBackendServer : MarshalByRefObject, ColdfusionRemotingInterface
    {
        private const string CF_REG_KEY = @"SOFTWARE\Macromedia\Install Data\ColdFusion MX";
        private const string CF_REG_INSTALLPATH_VALUE = "CFMXRoot";
        /// <summary>
        /// CFInstallCommand appends -site and -host after these switches; the uninstall command
        /// appends only -site.
        /// </summary>
        private const string CF_INSTALL_CMD_PARAMS = "-ws iis -map .cfm,.cfc,.cfml,.jsp,.jws -coldfusion -norestart";
        private const string CF_UNINSTALL_CMD_PARAMS = "-ws IIS -r -norestart";

        /// <summary>
        /// Filled on first read and then reused by every instance for the life of the process,
        /// since each getter reads the registry only while its field is null.
        /// </summary>
        private static String m_installpath = null;
        private static String m_javapath = null;
        private static String m_clipath = null;
        
        private String m_sitename;
        private MinonexServiceBackend m_eblib;

        public ColdfusionBackendServer()
        {
            m_eblib = new MinonexServiceBackend();
        }

        public void InstallColdfusion(String sitename)
        {
            m_sitename = sitename;

            // Runs first, so a missing key fails with a message naming the key before the path
            // properties try to read it.
            IsColdfusionInstalled();

            _PerformOperation(CFJavaPath, CFInstallCommand);
        }

        public void UninstallColdfusion(String sitename)
        {
            m_sitename = sitename;

            IsColdfusionInstalled();

            _PerformOperation(CFJavaPath, CFUninstallCommand);
        }

        /// <summary>
        /// Reports absence by throwing rather than by a return value, and returns normally when the
        /// key opens.
        /// </summary>
        public void IsColdfusionInstalled()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(CF_REG_KEY, false);

            if (key == null)
                throw new Exception(String.Format("Registry key for coldfusion is missing. Key name : {0}", CF_REG_KEY));

            key.Close();
        }

        protected string CFInstallPath
        {
            get
            {
                if (m_installpath == null)
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(CF_REG_KEY, false);

                    m_installpath = (string)key.GetValue(CF_REG_INSTALLPATH_VALUE);
                    key.Close();

                    return m_installpath;
                }
                else
                    return m_installpath;
            }
        }

        protected string CFJavaPath
        {
            get
            {
                if (m_javapath == null)
                {
                    // For example, a root of C:\CF gives C:\CF\runtime\jre\bin\java.exe.
                    m_javapath = CFInstallPath + @"\runtime\jre\bin\java.exe";

                    return m_javapath;
                }
                else
                    return m_javapath;
            }
        }

        protected string CFCLIPath
        {
            get
            {
                if (m_clipath == null)
                {
                    // The trailing space keeps the jar path apart from the parameters concatenated
                    // straight after it.
                    m_clipath = CFInstallPath + @"\runtime\lib\wsconfig.jar ";

                    return m_clipath;
                }
                else
                    return m_clipath;
            }
        }

        protected string CFInstallCommand
        {
            get
            {
                // For example, site My Site with host localhost gives " -jar
                // <root>\runtime\lib\wsconfig.jar -ws iis … -norestart -site "My Site" -host
                // localhost".
                return  " -jar " + CFCLIPath + CF_INSTALL_CMD_PARAMS + " -site " + QuoteArgument(m_sitename) + " -host " + ServerIPAddress;
            }
        }

        protected string CFUninstallCommand
        {
            get
            {
                return " -jar " + CFCLIPath + CF_UNINSTALL_CMD_PARAMS + " -site " + QuoteArgument(m_sitename);
            }
        }

        protected string ServerIPAddress
        {
            get
            {
                try
                {
                    // If this call fails for any reason, the getter falls back to localhost, so
                    // the install command still gets a -host value.
                    return m_eblib.GetServerIPAddress();
                }
                catch
                {
                    return "localhost";
                }
            }
        }

        // keeps a site name a single command line argument
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";

            // Removing quotes stops the value from closing the quoting early, and trimming
            // trailing backslashes stops them from escaping the closing quote; for example, a"b\
            // becomes "ab".
            return "\"" + value.Replace("\"", "").TrimEnd('\\') + "\"";
        }

        private void _PerformOperation(string cmd, string param)
        {
            string stdout = null;
            string stderr = null;

            int exitcode = 0;
            string message = null;

            // The second argument is false, so creating the mutex does not take ownership; WaitOne
            // below must acquire it.
            Mutex mutex = new Mutex(false, "CF_MUTEX");

            // waitin for one minute.
            if ( !mutex.WaitOne(60 * 1000, false) )
            {
                message = String.Format("Action timed out while waiting to execute command {0} with arguments {1}. ", cmd, param);
                // The wait failed, so the mutex is not owned here; it is closed without being
                // released.
                mutex.Close();
                throw new Exception(message);
            }

            // Set in advance so that both the nonzero-exit path and the exception path build on
            // the same prefix.
            message = String.Format("Failed while executing command {0} with arguments {1}.", cmd, param);
            try
            {
                m_eblib.ExecuteCommand(cmd, param, ref exitcode, ref stdout, ref stderr);

                // Returning inside try still runs the finally block, which releases the mutex.
                if (exitcode == 0)
                    return;
                else
                    message = String.Format("{0}. stdout : {1}, stderr: {2}", message, stdout, stderr);

            }
            catch (Exception e)
            {
                message = String.Format("{0}. exception message : {1}", message, e.Message);
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
            
            // Reached only after a nonzero exit code or an exception, and only once the mutex has
            // been released.
            throw new Exception(message);
        }
    }
}
