/*
 * Turns view model objects into controls by naming convention; Match limits this to ViewModelBase
 * instances.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using UIFlow.Server.ViewModels;

namespace UIFlow.Server
{
    public class ViewLocator : IDataTemplate
    {
        public Control? Build(object? data)
        {
            if (data is null)
                return null;

            // Every "ViewModel" occurrence is replaced, so UIFlow.Server.ViewModels.MainViewModel
            // becomes UIFlow.Server.Views.MainView.
            var name = data.GetType().FullName!.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type)!;
            }
            else
            {
                // A name that resolves to no type is shown as text instead of throwing.
                return new TextBlock { Text = name };
            }
        }

        public bool Match(object? data)
        {
            return data is ViewModelBase;
        }
    }
}
