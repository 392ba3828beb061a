/*
 * Holds state for the AboutV control's sensor and hardware trees: static fields shared by every
 * AboutV instance, a per-instance timestamp, and two fixed intervals of two and five seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using lanneren.Core;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, ITabUiCancellable, ITrayRestorable, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Being static, this one set is shared by all AboutV instances, and a HashSet keeps each
        /// key once.
        /// </summary>
        private static readonly HashSet<string> knownSensorKeys = new HashSet<string>();
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real time.
        /// </summary>
        private static DateTime lastTreeRebuildUtc = DateTime.MinValue;
        private static readonly TimeSpan MinTreeRebuildInterval = TimeSpan.FromSeconds(2);
        private static string _sensorTreeSignature = "";
        private static string _hardwareTreeSignature = "";

        #region UI Cancellation & Lifecycle

        /// <summary>
        /// An instance field, unlike the statics above, so each control keeps its own timestamp.
        /// </summary>
        private DateTime _lastSensorListUiRefreshUtc = DateTime.MinValue;
        private static readonly TimeSpan SensorListUiRefreshInterval = TimeSpan.FromSeconds(5);

        #endregion
    }
}
