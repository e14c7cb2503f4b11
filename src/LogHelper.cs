// ReSharper disable once RedundantUsingDirective
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Config;

namespace DriverManager
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Static wrapper over one log4net logger named "SOCONDriverManager". Each level has two
    /// overloads: one passes the text through unchanged, and one folds the exception's messages
    /// into the text before logging.
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// 定义日志对象
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("SOCONDriverManager");

        /// <summary>
        /// NoInlining, used on every method here, keeps each method as its own stack frame, so
        /// frame counts taken with StackFrame follow the call chain as written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Configure(string exeConfigFile, int day = -1)
        {
            // Loads appenders and levels from the given XML file. Call this before logging so that
            // Log writes with that setup.
            XmlConfigurator.Configure(new FileInfo(exeConfigFile));
            // The default -1 skips log cleanup; any other value is an age limit in days.
            if (day == -1)
                return;

            // The relative path resolves against the process's current directory. Only the top
            // level of the folder is listed, and a missing folder throws
            // DirectoryNotFoundException.
            var files = (new DirectoryInfo("./Logs/")).GetFiles();
            foreach (var file in files)
            {
                var passDay = DateTime.Now - file.CreationTime;
                // Only files strictly older than the limit are removed. With day = 7, a file
                // created 7.5 days ago gives 7.5 > 7 and is deleted, while one exactly 7 days old
                // is kept.
                if (passDay.TotalDays <= day)
                    continue;

                file.Delete();
            }
        }

        /// <summary>
        /// 得到调用类名
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetCallerName(int b = 2)
        {
            // With the default b = 2, frame 0 is this method, frame 1 its caller, and frame 2 the
            // caller's caller.
            try
            {
                PropertyInfo info;
                string resultType;
                // ReSharper disable once RedundantNameQualifier
                var method = new System.Diagnostics.StackFrame(b).GetMethod();
                // Stays null when the frame has no method or declaring type, which leaves info
                // null below.
                PropertyInfo[] infoArray = null;
                if (method?.DeclaringType != null)
                    infoArray = method.DeclaringType.GetProperties(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);

                // A match means the frame is a property accessor, so the property name is returned
                // instead of the accessor's get_/set_ method name.
                if (infoArray == null)
                    info = null;
                else
                    info = infoArray.Where(item => item.GetGetMethod(true) == method || item.GetSetMethod(true) == method).FirstOrDefault();
                // Keeps only the last dot-separated part of the type name, so
                // DriverManager.LogHelper becomes LogHelper.
                if (method == null)
                    resultType = null;
                else
                    resultType = method.DeclaringType?.ToString().Split('.').Last();
                // With no method, both parts are null and s is just "."; otherwise it reads like
                // "LogHelper.Configure".
                var s = string.Concat(resultType, ".", method?.Name);

                if (info != null)
                    return string.Format("{0}", info.Name);
                return string.Format("{0}", s);
            }
            catch (Exception)
            {
                // Any failure while reading the stack or reflecting yields an empty name instead
                // of an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// 去除换行标签
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RemoveLineBreaks(object o)
        {
            // ReSharper disable once RedundantCast
            return o == null ? null : ((string)@o).Replace("<br />", "").Replace("<br/>", "");
        }

        /// <summary>
        /// 格式化给定的错误信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatMessage(object msg, object e)
        {
            // ReSharper disable once RedundantCast
            var builder = new StringBuilder((string)msg);
            // For msg "Load failed" and an exception message "Bad path", the text becomes "Load
            // failed-LastException:Bad path". A null e throws NullReferenceException here.
            builder.Append($"-LastException:{((Exception)e).Message}");
            // Only one level of inner exception is added; deeper ones are not walked.
            var inner = ((Exception)e).InnerException;
            if (inner != null)
                builder.Append($"-Exception:{inner.Message}");
            return builder.ToString();
        }

        /// <summary>
        /// 输出调试信息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Debug(string msg)
        {
            // The text is logged unchanged, with no caller name or formatting added.
            Log.Debug(msg);
        }
        /// <summary>
        /// 输出调试信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Debug(string msg, Exception e)
        {
            // The exception is used twice: its messages are folded into the text, and the object
            // itself is passed so appenders that render exceptions can print its stack trace.
            Log.Debug(FormatMessage(msg, e), e);
        }
        /// <summary>
        /// 输出普通信息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string msg)
        {
            Log.Info(msg);
        }
        /// <summary>
        /// 输出普通信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string msg, Exception e)
        {
            // Same composition as the Debug overload with an exception, at Info level.
            Log.Info(FormatMessage(msg, e), e);
        }
        /// <summary>
        /// 输出警告信息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string msg)
        {
            Log.Warn(msg);
        }
        /// <summary>
        /// 输出警告信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string msg, Exception e)
        {
            // Same composition as the Debug overload with an exception, at Warn level.
            Log.Warn(FormatMessage(msg, e), e);
        }
        /// <summary>
        /// 输出错误消息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string msg)
        {
            Log.Error(msg);
        }
        /// <summary>
        /// 输出错误异常
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string msg, Exception e)
        {
            // Same composition as the Debug overload with an exception, at Error level.
            Log.Error(FormatMessage(msg, e), e);
        }
        /// <summary>
        /// 输出严重错误信息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(string msg)
        {
            Log.Fatal(msg);
        }
        /// <summary>
        /// 输出严重错误信息
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(string msg, Exception e)
        {
            // Same composition as the Debug overload with an exception, at Fatal level.
            Log.Fatal(FormatMessage(msg, e), e);
        }
    }
}
