/*
 * Wraps an AutoCAD command string as a WPF ICommand that can always execute. Execute appends a
 * space, which submits the command, and queues it on the active document; it does nothing when no
 * document is open.
 */
using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;

namespace AlreNex.NozzleTags.Ribbon
{
    public class RibbonCommandHandler : ICommand
    {
        private readonly string _command;

        public RibbonCommandHandler(string command)
        {
            _command = command;
        }

        public bool CanExecute(object parameter) => true;
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.SendStringToExecute(_command + " ", true, false, false);
        }
    }
}
