namespace melnevel
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 54:
                    var eventSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(Dgrid_MouseDoubleClick)
                    };
                    ((System.Windows.Style)target).Setters.Add(eventSetter);
                    break;

                case 71:
                    var semnatSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(dgrid_semnatdblclick)
                    };
                    ((System.Windows.Style)target).Setters.Add(semnatSetter);
                    break;

                case 73:

                    var depusSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(dgrid_depusdblclick)
                    };
                    ((System.Windows.Style)target).Setters.Add(depusSetter);
                    break;

                case 75:

                    var recipisaSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(dgrid_recipisadblclick)
                    };
                    ((System.Windows.Style)target).Setters.Add(recipisaSetter);
                    break;

                case 94:
                    var mouseLeftButtonSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.UIElement.MouseLeftButtonUpEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(DataGridRow_MouseLeftButtonUp)
                    };
                    ((System.Windows.Style)target).Setters.Add(mouseLeftButtonSetter);
                    break;

                case 131:
                    var rowSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(DataGridRowRobot_MouseDoubleClick)
                    };
                    ((System.Windows.Style)target).Setters.Add(rowSetter);
                    break;

                case 105:

                    var spvDescarcatSetter = new System.Windows.EventSetter
                    {
                        Event = System.Windows.Controls.Control.MouseDoubleClickEvent,
                        Handler = new System.Windows.Input.MouseButtonEventHandler(dgridspv_descarcatdblclick)
                    };
                    ((System.Windows.Style)target).Setters.Add(spvDescarcatSetter);
                    break;

                case 107:
                    ((System.Windows.Controls.CheckBox)(target)).Click += new System.Windows.RoutedEventHandler(this.chkSelectAllSpv_Click);
                    break;

                case 108:
                    ((System.Windows.Controls.CheckBox)(target)).Click += new System.Windows.RoutedEventHandler(this.CheckBox_Click);
                    break;
            }
        }

        static object _lockLR = new object();
        static object _lockLS = new object();
        static object _lockLF = new object();
        static object _lockQD = new object();
        public static bool? tokenOk = null;

    }
}
