/*
 * One session log entry: time stamp, text and LogType.
 */
using DalvoVik.Business;

namespace DalvoVik.Models;

public class Log
{
    public DateTime timeStamp { get; set; }
    public string logTxt { get; set; }
    public LogType logType { get; set; }
}
