using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace DUC40.Tests
{
    /// <summary>
    /// Drives the program's forms: reads their designer fields, shows a dialog modally while a
    /// test acts on it, and answers the message boxes it opens.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object form, string field)
        {
            return (T)form.GetType().GetField(field, Any).GetValue(form);
        }

        public static object Call(object form, string method, params object[] args)
        {
            return form.GetType().GetMethod(method, Any).Invoke(form, args);
        }

        public static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > 30000)
                {
                    throw new TimeoutException();
                }

                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Shows the form as the program does and runs act once it is on screen; a failure in
        /// act closes the form and is thrown here.
        /// </summary>
        public static DialogResult ShowDialog(Form form, Action act)
        {
            ExceptionDispatchInfo error = null;
            form.Shown += delegate
            {
                form.BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                        form.Close();
                    }
                });
            };
            var result = form.ShowDialog();
            if (error != null)
            {
                error.Throw();
            }

            return result;
        }

        /// <summary>
        /// Answers every message box that opens while it runs; texts gets each box's caption and
        /// message.
        /// </summary>
        public static System.Windows.Forms.Timer AnswerMessageBoxes(DialogResult answer, List<string> texts)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (var open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open.GetType().Name.Contains("MessageBox") && open.Visible)
                    {
                        foreach (var field in open.GetType().GetFields(Any))
                        {
                            if (field.FieldType == typeof(string))
                            {
                                texts.Add(open.Text + ": " + field.GetValue(open));
                            }
                        }

                        open.DialogResult = answer;
                    }
                }
            };
            timer.Start();
            return timer;
        }
    }
}
