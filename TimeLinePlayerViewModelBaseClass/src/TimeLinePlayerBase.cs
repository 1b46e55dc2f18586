/*
 * Abstract MVVM Light view model for a player that drives up to two video outputs. Subclasses
 * supply the transport commands (seek, frame step, speed, play, pause, stop), the playable-video
 * flags, the bulk-change pair, the two output elements and disposal. The base holds the visibility
 * state and the one-up/two-up layout switch. Derived code calls invokeTwoUpMode or
 * invokeOneUpMode, which fire the matching event, set the shared mode flag and then raise change
 * notifications for the layout properties computed from that flag.
 */
using System;
using GalaSoft.MvvmLight;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace TimeLinePlayerViewModelBaseClass
{
    public abstract class TimeLinePlayerBase : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Does nothing by default; subclasses may override it to react once a view is attached.
        /// </summary>
        virtual public void signalUIConnected()
        {
        }
        abstract public void seekStart();
        abstract public void seekEnd();
        abstract public void playFaster();
        abstract public void seekNextFrame();
        abstract public void seekPreviousFrame();
        abstract public void playSlower();

        abstract public void playPause();
        abstract public void stop();
        abstract public void pause();
        abstract public bool IsPlaying { get;  }
        
        // visibility properties
        Visibility m_Video1Visibility;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged;
        /// the other three visibility properties behave the same way.
        /// </summary>
        public Visibility Video1Visibility
        {
            get { return m_Video1Visibility; }
            set
            {
                m_Video1Visibility = value;
                RaisePropertyChanged(() => this.Video1Visibility);
            }
        }
        Visibility m_Video2Visibility;
        public Visibility Video2Visibility
        {
            get { return m_Video2Visibility; }
            set
            {
                m_Video2Visibility = value;
                RaisePropertyChanged(() => this.Video2Visibility);
            }
        }
        /// <summary>
        /// The overlays start Hidden, while the two video visibilities start at the enum default,
        /// Visibility.Visible.
        /// </summary>
        Visibility m_Video1OverlayVisibility = Visibility.Hidden;
        public Visibility Video1OverlayVisibility
        {
            get { return m_Video1OverlayVisibility; }
            set
            {
                m_Video1OverlayVisibility = value;
                RaisePropertyChanged(() => this.Video1OverlayVisibility);
            }
        }
        Visibility m_Video2OverlayVisibility = Visibility.Hidden;
        public Visibility Video2OverlayVisibility
        {
            get { return m_Video2OverlayVisibility; }
            set
            {
                m_Video2OverlayVisibility = value;
                RaisePropertyChanged(() => this.Video2OverlayVisibility);
            }
        }


        abstract public bool Video1HasPlayableVideo { get; set; }

        abstract public bool Video2HasPlayableVideo { get; set; }

        // event firing to overlay the video windows.
        public delegate void modeChangeHandler(object sender, EventArgs e);
        public event modeChangeHandler TwoUpModeEvent;
        public event modeChangeHandler OneUpModeEvent;

        bool m_bTwoUpMode;
        /// <summary>
        /// The event fires before m_bTwoUpMode changes, so handlers that read TwoUpModeVisibility
        /// or TwoUpModeRowHeight still see the previous layout.
        /// </summary>
        protected void invokeTwoUpMode()
        {
            if (TwoUpModeEvent != null)
            {
                TwoUpModeEvent(this,new EventArgs());
            }
            m_bTwoUpMode = true;
            RaisePropertyChanged(() => this.TwoUpModeVisibility);
            RaisePropertyChanged(() => this.TwoUpModeRowHeight);
        }
        protected void invokeOneUpMode()
        {
            if (OneUpModeEvent != null)
            {
                OneUpModeEvent(this, new EventArgs());
            }
            m_bTwoUpMode = false;
            RaisePropertyChanged(() => this.TwoUpModeVisibility);
            RaisePropertyChanged(() => this.TwoUpModeRowHeight);
        }

        /// <summary>
        /// In two-up mode a row bound here takes one star share of the free space, for example half
        /// when its sibling row is also 1*. In one-up mode it shrinks to zero pixels, hiding the
        /// second output.
        /// </summary>
        virtual public System.Windows.GridLength TwoUpModeRowHeight
        {
            get
            {
                if (m_bTwoUpMode)
                {
                    return new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(0);
                }
            }
        }
        /// <summary>
        /// Collapsed rather than Hidden, so the element gives up its layout space in one-up mode.
        /// </summary>
        virtual public Visibility TwoUpModeVisibility { get { return m_bTwoUpMode ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// Both channels report 1.0, a square ratio, unless a subclass overrides them.
        /// </summary>
        virtual public double channel1AspectRatio { get { return 1.0; } }
        virtual public double channel2AspectRatio { get { return 1.0; } }

        abstract public void StartBulkChange();
        abstract public void FinishBulkChange();

        /// <summary>
        /// These hooks are empty, so overriding them is optional; their signatures match
        /// collection-changed and property-changed handlers.
        /// </summary>
        virtual protected void OnBinCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { }
        virtual protected void OnMediaObjectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { }
        virtual protected void OnBinPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { }
        /// <summary>
        /// destructor/dispose code.
        /// </summary>
        /// <param name="disposing"></param>
        abstract protected void Dispose(bool disposing);

        public void Dispose()
        {
            Dispose(true);
            // Called after Dispose(true), so any finalizer is skipped once the subclass has
            // released its resources.
            GC.SuppressFinalize(this);
        }

        abstract public System.Windows.UIElement videoOutput1 { get; }
        abstract public System.Windows.UIElement videoOutput2 { get; }
    }
}
