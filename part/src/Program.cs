using System;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;

public class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 2)
        {
            const string log_directory = "logs";

            // A fresh GUID name keeps the temp file from colliding with another file.
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            try
            {

                if (File.Exists(tempFile))
                    File.Delete(tempFile);
                
                // The archive is built in a temp file first, so an existing file at the target
                // path is only deleted once compression has succeeded; a failure here leaves it
                // untouched.
                ZipFile.CreateFromDirectory(args[0], tempFile);
                
                if (File.Exists(args[1]))
                    File.Delete(args[1]);

                File.Move(tempFile, args[1]);
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());

                DateTime timestamp = DateTime.UtcNow;

                // Log error
                Directory.CreateDirectory(log_directory);
                // Appends to one log per UTC day, relative to the working directory.
                using (StreamWriter stream = new StreamWriter(log_directory + "\\" + timestamp.ToString("MM-dd-yyyy") + "-Zip.log", true))
                {
                    stream.WriteLine(ex.ToString());
                }

                // A partly written archive is not left behind in the temp folder.
                File.Delete(tempFile);

                // This is a failure return because there were parameters to the function
                Win32Exception w32ex = ex as Win32Exception;
                
                // A Win32 error wrapped one level deep is also reported by its native error code;
                // any other failure returns -2.
                if (w32ex == null)
                    w32ex = ex.InnerException as Win32Exception;
                
                if (w32ex != null)
                    return w32ex.NativeErrorCode;
                
                return -2;
            }
            
            return 0;
        }
        else
            return -1;  // This is a failure return but it isn't an exception per se because the function wasn't called with parameters
    }
}
