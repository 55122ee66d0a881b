/*
 * Wraps each ServerController.ComponentInstance in a row model that raises change notifications
 * for its failed, running, selected and hidden flags, and hosts those rows in a window. The window
 * takes the main window's data context, hands the deploy directory to View.SetRoot, and makes the
 * main window its owner. Dragging the title bar with the left button moves the window through
 * DragSmooth.
 */
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.Models;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Views
{
    /// <summary>컴포넌트 행 ViewModel</summary>
    public class ComponentRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _failed, _running;
        private bool _hidden;

        public Helpers.ServerController.ComponentInstance Inst { get; }
        public string Display => Inst.Display;
        public bool Missing => !Inst.Exists;
        public bool Failed
        {
            get => _failed;
            // Each setter raises PropertyChanged only when the value actually changes, so
            // assigning the same value again does not refresh bindings.
            set { if (_failed != value) { _failed = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Failed))); } }
        }
        public bool Running
        {
            get => _running;
            set { if (_running != value) { _running = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Running))); } }
        }
        /// <summary>
        /// New rows start selected.
        /// </summary>
        private bool _selected = true;
        public bool Selected
        {
            get => _selected;
            set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); } }
        }
        /// <summary>툴 컴포넌트 여부</summary>
        public bool IsTool { get; init; }

        /// <summary>콘솔 창 숨기기/보이기 가능 여부 — MySQL 컴포넌트는 대상 아님.</summary>
        public bool CanToggleWindow => Inst.Def.Key != "MySQL";
        public bool Hidden
        {
            get => _hidden;
            set { if (_hidden != value) { _hidden = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Hidden))); } }
        }
        /// <summary>
        /// Display is read through from Inst and has no setter, so callers must invoke this after
        /// the instance's display text changes for bindings to update.
        /// </summary>
        public void RaiseDisplayChanged() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Display)));
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public ComponentRow(Helpers.ServerController.ComponentInstance inst) => Inst = inst;
    }

    public partial class ServerControlWindow : Window
    {
        public ServerControlWindow(string deployDir)
        {
            InitializeComponent();
            // If there is no current application or main window, the null-conditional chain leaves
            // the DataContext null.
            View.DataContext = Application.Current?.MainWindow?.DataContext;
            View.SetRoot(deployDir);
            Owner = Application.Current!.MainWindow;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragSmooth.DragMove(this); }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
