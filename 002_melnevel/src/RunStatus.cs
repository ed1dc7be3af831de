/*
 * Holds the display state of a WPF view through INotifyPropertyChanged: status text, SPV progress
 * counts, panel visibilities and background brushes. Three status codes (mesajeStatus,
 * solicitariStatus, robotStatus) take 0 for idle, 1 for running and 2 for completed, and the
 * setXRunning methods turn each code into a brush and visibility flags. setActiveTab and those
 * methods let the selected tab's brush override its status brush. The same object also carries
 * AutoResetEvents, run flags and list references shared with other code, and changeSpvRunState
 * uses them to start or stop the SPV work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace melnevel
{
    public class RunStatus : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Built in the constructor: normalBkg is a top-to-bottom two-stop gradient, while
        /// runningBkg and completedBkg each use one color for both stops and so paint as a solid
        /// fill.
        /// </summary>
        LinearGradientBrush normalBkg;
        LinearGradientBrush runningBkg;
        LinearGradientBrush completedBkg;

        private LinearGradientBrush _bkgMesaje;
        private LinearGradientBrush _bkgSolicitari;
        private LinearGradientBrush _bkgRobot;
        /// <summary>
        /// Painted over whichever status button belongs to the active tab, in place of its status
        /// brush.
        /// </summary>
        private LinearGradientBrush selectedBkg = new LinearGradientBrush(Colors.CornflowerBlue, Colors.CornflowerBlue, 0);

        public FlowDocument fd;

        public string _spvRunInfo;
        public string _eFacturaInfo="Modul e-Factura inactiv";

        private string _infoString = "";
        private string _currentSpvFile = "";
        private int _progresSpvCurent = 0;
        private int _progresSpvMaxim = 0;
        private Visibility _isSpvProgressVisible = Visibility.Collapsed;
        private Visibility _isSpvCompletedVisible = Visibility.Collapsed;
        /// <summary>
        /// Has no initializer, so it starts as default(Visibility), which is Visible; the normal
        /// SPV panel shows before any setSolicitariRunning call.
        /// </summary>
        private Visibility _isSpvNormalVisible;
        private Visibility _isSpvMsgProgressVisible = Visibility.Collapsed;
        private Visibility _isSpvMsgCompletedVisible = Visibility.Collapsed;
        /// <summary>
        /// Has no initializer either, so the normal messages panel also starts Visible.
        /// </summary>
        private Visibility _isSpvMsgNormalVisible;
        private Brush _infoBackground;
        private Brush bGray = new SolidColorBrush( Colors.Gray);
        private Brush bGreen = new SolidColorBrush( Colors.DarkGreen);
        private Brush bOrange = new SolidColorBrush( Colors.DarkOrange);
        private Brush bRed = new SolidColorBrush(Colors.Red);

        public int _notificationType;
        private Visibility _isNotificationVisible = Visibility.Collapsed;
        private string _notificationString = "";

        public RunStatus()
        {
            
            GradientStopCollection gsc = new GradientStopCollection();
            gsc.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FF3164a5"), 0.0));
            gsc.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFe4f6fa"), 1));
            normalBkg = new LinearGradientBrush(gsc, new Point(0, 0), new Point(0, 1));
            runningBkg = new LinearGradientBrush(Colors.DarkOrange, Colors.DarkOrange, 0);
            completedBkg = new LinearGradientBrush(Colors.Green, Colors.Green, 0);
            // Assigned through the fields, so no PropertyChanged is raised for the initial
            // brushes.
            _bkgMesaje = _bkgSolicitari = _bkgRobot = normalBkg;

            // Goes through the property setter so that isNotificationVisible starts Collapsed.
            notificationType = 0;
            // These are plain fields, so setting them here raises no events and applies no
            // brushes.
            mesajeStatus = 0;
            solicitariStatus = 0;
            robotStatus = 0;
            notificationString = "Aveți notificări din partea aplicației obdelix.\r\nClick aici pentru mai multe detalii.";

            // mreSpv and mreMainDone start unsignalled (the SPV worker still wakes every 5 s);
            // the other events start signalled, so their first wait passes immediately.
            mreSpv = new AutoResetEvent(false);
            mreMain = new AutoResetEvent(true);
            mreMainDone = new AutoResetEvent(false);
            mreDocumente = new AutoResetEvent(true);
            mreEfactura = new AutoResetEvent(true);
        }

        public string spvRunInfo { 
            get { return _spvRunInfo; } 
            set { 
                _spvRunInfo = value;
                NotifyPropertyChanged("spvRunInfo");
            }
        }

        /// <summary>
        /// Its setter also notifies bkgEFactura, because that brush is computed from this text.
        /// </summary>
        public string eFacturaInfo
        {
            get { return _eFacturaInfo; }
            set
            {
                _eFacturaInfo = value;
                NotifyPropertyChanged("eFacturaInfo");
                NotifyPropertyChanged("bkgEFactura");
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins; the default "Modul e-Factura inactiv"
        /// contains "e-Factura inactiv" and gives gray. The token message must match exactly, while
        /// the other tests only look for a substring. Text that matches no test gives green.
        /// _eFacturaInfo must not be null, because the getter calls Contains on it.
        /// </summary>
        public Brush bkgEFactura
        {
            get{
                if (_eFacturaInfo.Contains("e-Factura inactiv"))
                    return bGray;
                if (_eFacturaInfo == "eFactura: Problemă generare token")
                    return bRed;
                if (_eFacturaInfo.Contains("Problemă la ANAF"))
                    return bRed;
                if (_eFacturaInfo.Contains("Preluare"))
                    return bOrange;
                return bGreen;
            }
        }

        public string infoString
        {
            get { return _infoString; }
            set { 
                _infoString = value;
                NotifyPropertyChanged("infoString");
            }
        }

        public string currentSpvFile
        {
            get { return _currentSpvFile; }
            set { 
                _currentSpvFile = value;
                NotifyPropertyChanged("currentSpvFile");
            }
        }

        public int progresSpvCurent
        {
            get { return _progresSpvCurent; }
            set {
                _progresSpvCurent = value;
                NotifyPropertyChanged("progresSpvCurent");
            }
        }

        public int progresSpvMaxim
        {
            get { return _progresSpvMaxim; }
            set {
                _progresSpvMaxim = value;
                NotifyPropertyChanged("progresSpvMaxim");
            }
        }

        public Visibility isSpvNormalVisible
        {
            get { return _isSpvNormalVisible; }
            set
            {
                _isSpvNormalVisible = value;
                NotifyPropertyChanged("isSpvNormalVisible");
            }
        }

        public Visibility isSpvProgressVisible
        {
            get { return _isSpvProgressVisible; }
            set
            {
                _isSpvProgressVisible = value;
                NotifyPropertyChanged("isSpvProgressVisible");
            }
        }

        public Visibility isSpvCompletedVisible
        {
            get { return _isSpvCompletedVisible; }
            set
            {
                _isSpvCompletedVisible = value;
                NotifyPropertyChanged("isSpvCompletedVisible");
            }
        }

        public Visibility isSpvMsgNormalVisible
        {
            get { return _isSpvMsgNormalVisible; }
            set
            {
                _isSpvMsgNormalVisible = value;
                NotifyPropertyChanged("isSpvMsgNormalVisible");
            }
        }

        public Visibility isSpvMsgProgressVisible
        {
            get { return _isSpvMsgProgressVisible; }
            set
            {
                _isSpvMsgProgressVisible = value;
                NotifyPropertyChanged("isSpvMsgProgressVisible");
            }
        }

        public Visibility isSpvMsgCompletedVisible
        {
            get { return _isSpvMsgCompletedVisible; }
            set
            {
                _isSpvMsgCompletedVisible = value;
                NotifyPropertyChanged("isSpvMsgCompletedVisible");
            }
        }

        /// <summary>
        /// Any value other than 1, including 0 or negative values, selects green.
        /// </summary>
        public void setBackGround(int i)
        {
            _infoBackground = bGreen;
            if (i == 1)
                _infoBackground = bOrange;
            
            NotifyPropertyChanged("infoBackground");
        }

        /// <summary>
        /// Read-only; before the first setBackGround call the null field is filled with green here.
        /// </summary>
        public Brush infoBackground 
        { 
            get {
                if (_infoBackground == null)
                    _infoBackground = bGreen;
                return _infoBackground; 
            }
        }

        public Visibility isNotificationVisible
        {
            get { return _isNotificationVisible; }
            set
            {
                _isNotificationVisible = value;
                NotifyPropertyChanged("isNotificationVisible");
            }
        }

        public string notificationString
        {
            get { return _notificationString; }
            set { 
                _notificationString = value;
                NotifyPropertyChanged("notificationString");
            }
        }

        /// <summary>
        /// Any positive value shows the notification and zero or negative hides it.
        /// isNotificationVisible raises its own event before the event for notificationType.
        /// Completion paths set 3 for messages and 2 for solicitari and robot.
        /// </summary>
        public int notificationType
        {
            get { return _notificationType; }
            set
            {
                _notificationType = value;
                if (_notificationType > 0)
                    isNotificationVisible = Visibility.Visible;
                else
                    isNotificationVisible = Visibility.Collapsed;
                    
                NotifyPropertyChanged("notificationType");
            }
        }

        

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised synchronously on the thread that sets the property. Without subscribers, nothing
        /// happens.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public LinearGradientBrush bkgMesaje
        {
            get
            {
                return _bkgMesaje;
            }
            set
            {
                _bkgMesaje = value;
                NotifyPropertyChanged("bkgMesaje");
            }
        }

        public LinearGradientBrush bkgSolicitari
        {
            get
            {
                return _bkgSolicitari;
            }
            set
            {
                _bkgSolicitari = value;
                NotifyPropertyChanged("bkgSolicitari");
            }
        }

        public LinearGradientBrush bkgRobot
        {
            get
            {
                return _bkgRobot;
            }
            set
            {
                _bkgRobot = value;
                NotifyPropertyChanged("bkgRobot");
            }
        }

        /// <summary>
        /// Stores b first, so values outside 0–2 are still recorded but change no brush or panel.
        /// When b is 2, infoString is cleared and notificationType becomes 3, which shows the
        /// notification.
        /// </summary>
        public void setMesajeRunning(int b)
        {
            mesajeStatus = b;
            if (mesajeStatus == 0) 
            {
                bkgMesaje = normalBkg;
                isSpvMsgNormalVisible = Visibility.Visible;
                isSpvMsgCompletedVisible = isSpvMsgProgressVisible = Visibility.Collapsed;

            }
            if (mesajeStatus == 1) 
            {
                bkgMesaje = runningBkg;
                isSpvMsgProgressVisible = Visibility.Visible;
                isSpvMsgCompletedVisible = isSpvMsgNormalVisible = Visibility.Collapsed;
            }
            if (mesajeStatus == 2) 
            { 
                infoString = "";
                isSpvMsgCompletedVisible = Visibility.Visible;
                isSpvMsgProgressVisible = isSpvMsgNormalVisible = Visibility.Collapsed;
                bkgMesaje = completedBkg;
                notificationType = 3;
            }
            // Applied last, so the selected tab keeps selectedBkg whatever its status.
            if (activeTab == 1)
                bkgMesaje = selectedBkg;
        }

        /// <summary>
        /// Follows the same pattern as setMesajeRunning but drives the isSpv* panels.
        /// </summary>
        public void setSolicitariRunning(int b, bool withNotification = true)
        {
            solicitariStatus = b;
            if (solicitariStatus == 0) 
            {
                bkgSolicitari = normalBkg;
                isSpvNormalVisible = Visibility.Visible;
                isSpvCompletedVisible = isSpvProgressVisible = Visibility.Collapsed;
            }
            if (solicitariStatus == 1) 
            {
                bkgSolicitari = runningBkg;
                isSpvProgressVisible = Visibility.Visible;
                isSpvCompletedVisible = isSpvNormalVisible = Visibility.Collapsed;
            }
            if (solicitariStatus == 2) 
            {
                infoString = "";
                bkgSolicitari = completedBkg;
                // With withNotification false, the completed brush set just above is replaced by
                // the normal one and the normal panel shows. solicitariStatus still records 2, so
                // a later setActiveTab paints completedBkg.
                if (withNotification)
                {
                    notificationType = 2;
                    isSpvCompletedVisible = Visibility.Visible;
                    isSpvProgressVisible = isSpvNormalVisible = Visibility.Collapsed;
                } 
                else {
                    bkgSolicitari = normalBkg;
                    isSpvNormalVisible = Visibility.Visible;
                    isSpvCompletedVisible = isSpvProgressVisible = Visibility.Collapsed;
                }
                
            }
            if (activeTab == 2)
                bkgSolicitari = selectedBkg;
        }

        /// <summary>
        /// Changes only the robot brush and touches no panel visibility; completion raises
        /// notificationType 2.
        /// </summary>
        public void setRobotRunning(int b)
        {
            robotStatus = b;
            if (robotStatus == 0)
            {
                bkgRobot = normalBkg;
            }
            if (robotStatus == 1) 
            { 
                bkgRobot = runningBkg;
            }
            if (robotStatus == 2) 
            {
                bkgRobot = completedBkg;
                notificationType = 2;
            }
            if (activeTab == 3)
                bkgRobot = selectedBkg;
        }

        public int mesajeStatus;
        public int solicitariStatus;
        public int robotStatus;
        /// <summary>
        /// 0 means no tab is selected; 1, 2 and 3 map to the mesaje, solicitari and robot buttons.
        /// </summary>
        private int activeTab = 0;

        /// <summary>
        /// Repaints all three buttons from their status codes before marking the selected one. For
        /// example, with solicitariStatus 1, setActiveTab(2) assigns runningBkg and then
        /// selectedBkg, which raises two bkgSolicitari events. An i outside 1–3 leaves every button
        /// on its status brush.
        /// </summary>
        public void setActiveTab(int i)
        {
            activeTab = i;
            if (mesajeStatus == 0)
                bkgMesaje = normalBkg;
            if (mesajeStatus == 1)
                bkgMesaje = runningBkg;
            if (mesajeStatus == 2)
                bkgMesaje = completedBkg;

            if (solicitariStatus == 0)
                bkgSolicitari = normalBkg;
            if (solicitariStatus == 1)
                bkgSolicitari = runningBkg;
            if (solicitariStatus == 2)
                bkgSolicitari = completedBkg;

            if (robotStatus == 0)
                bkgRobot = normalBkg;
            if (robotStatus == 1)
                bkgRobot = runningBkg;
            if (robotStatus == 2)
                bkgRobot = completedBkg;

            if (i == 1)
                bkgMesaje = selectedBkg;

            if (i == 2)
                bkgSolicitari = selectedBkg;
            
            if (i == 3)
                bkgRobot = selectedBkg;
        }

        /// <summary>
        /// As AutoResetEvents, each Set releases at most one waiting thread and then resets. A Set
        /// made while no thread waits stays pending until the next wait.
        /// </summary>
        public AutoResetEvent mreSpv;
        public AutoResetEvent mreMain;
        public AutoResetEvent mreMainDone;
        public AutoResetEvent mreDocumente;
        public AutoResetEvent mreEfactura;

        /// <summary>
        /// changeSpvRunState reads this flag but never sets it. Stopping depends on other code
        /// clearing it.
        /// </summary>
        public bool isSpvRunning = false;
        public bool canSpvRun = true;
        public bool solicitariRunning = false;
        public bool efacturaSimpleRefresh = false;

        /// <summary>
        /// Never assigned in this class, so each stays null until other code stores a list here.
        /// </summary>
        public ListaSPV listaSpv;
        public ListaRobot listaRobot;
        public ListaEFactura listaEFactura;

        public int downloadedDocs = 0;
        public List<string> eFacturaRefreshList = new List<string>();
        /// <summary>
        /// Starting does nothing while isSpvRunning is true; otherwise it allows runs and signals
        /// mreSpv. Stopping clears canSpvRun before signalling, so a woken worker sees the stop
        /// request.
        /// </summary>
        public void changeSpvRunState(bool toRun)
        {
            if (toRun)
            {
                if (!isSpvRunning)
                {
                    canSpvRun = true;
                    mreSpv.Set();
                }
                    
            }
            else {
                canSpvRun = false;
                mreSpv.Set();
                // Blocks the caller, polling every 500 ms, and never returns if isSpvRunning is
                // not cleared.
                while (isSpvRunning)
                    Thread.Sleep(500);
            }
        }
    }
}
