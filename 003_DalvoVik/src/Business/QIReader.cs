/*
 * Runs the overridable Run method on a background thread, and the started flag makes repeat
 * kick-offs return at once until that run ends; isNextEnable is cleared on each start.
 */
using System;
using System.Data.SQLite;
using System.Threading;
using CsvHelper;
using System.Data.Common;

namespace DalvoVik.Business
{
  public class QIReader
  {
    private bool started = false;
    public bool isNextEnable = false;

    public void KickOffRunThread(object obj, EventArgs pa)
    {
      if (started)
        return;
      started = true;
      isNextEnable = false;
      Thread tRunThread = new Thread(new ThreadStart(RunAsThread));
      tRunThread.IsBackground = true;
      tRunThread.Start();
    }
    private void RunAsThread()
    {
      started = true;
      this.Run();
      started = false;
    }
    protected virtual void Run() { }

  }
}
