/*
 * Holds one instrument's live score for data binding. Setting Score moves the old value into
 * previousScore and splits the new one into green heights for positive values and red heights for
 * negative ones, each with a second "previous" height kept only when the new value is no further
 * from zero than the old one on the same side. Notify then raises change events for the score, its
 * text, colour, heights and the three visibility properties in one batch, and isLocked reuses it.
 */
using TellaLor.Common;
using TellaLor.Properties;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Models
{
    public class StrikeScore : INotifyPropertyChanged
    {
        private string gui;
        /// <summary>
        /// A plain field, so setting it raises nothing; the visibility properties update on the
        /// next Notify.
        /// </summary>
        public bool HyperMode = false;
        private double score;
        private double previousScore;
        private bool islocked = false;
        private string title;

        public StrikeScore(string c, int id, int usID)
        {
            ID = id;
            Code = c;
            UserSelectionID = usID;
            gui = System.Guid.NewGuid().ToString();
        }

        public string Guid { get { return this.gui; } }
        public string Code { get; set; }
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }
        public int ID { get; set; }
        public int UserSelectionID { get; set; }
        public string WindowTitle
        {
            // e.g. 4 gives "+4", -4 gives "-4" and 0 gives "0".
            get { return Score > 0 ? "+" + Score.ToString() : Score.ToString(); }
        }

        public double PreviousScore
        {
            get { return previousScore; }
        }

        public double Score
        {
            get { return score; }
            set
            {
                if (value > 0)
                {
                    previousScore = score;
                    RedHeight = 0;
                    RedHeight_Previous = 0;
                    // 5 then 3 gives GreenHeight_Previous 5 and GreenHeight 3; 3 then 7, or a
                    // negative old score, gives 0 and 7.
                    if (value > previousScore)
                    {
                        GreenHeight_Previous = 0;
                    }
                    else
                    {
                        GreenHeight_Previous = previousScore;
                    }


                    GreenHeight = value;

                }
                else if (value < 0)
                {
                    previousScore = score;
                    GreenHeight = 0;
                    GreenHeight_Previous = 0;
                    // Heights are positive: -6 then -2 gives RedHeight_Previous 6 and RedHeight 2;
                    // -2 then -6, or a positive old score, gives 0 and 6.
                    if (value < previousScore)
                    {
                        RedHeight_Previous = 0;
                    }
                    else
                    {
                        RedHeight_Previous = previousScore * -1;
                    }


                    RedHeight = value * -1;
                }




                // Exactly zero skips both branches, so previousScore and all four heights keep
                // their old values while score becomes 0.
                score = value;
                Notify();
            }
        }

        /// <summary>
        /// The height properties are plain auto-properties that raise nothing, so code that changes
        /// them directly needs this call to refresh the view.
        /// </summary>
        public void Notify()
        {
            OnPropertyChanged("Score");
            OnPropertyChanged("HyperModeVisibility");
            OnPropertyChanged("ScoreVisibility");
            OnPropertyChanged("WindowTitle");
            OnPropertyChanged("PreviousScore");

            OnPropertyChanged("ScoreColor");

            OnPropertyChanged("GreenHeight");
            OnPropertyChanged("GreenHeight_Previous");

            OnPropertyChanged("RedHeight_Previous");
            OnPropertyChanged("RedHeight");

            OnPropertyChanged("LockedButtonVisibility");

        }

        public Brush ScoreColor
        {
            get
            {
                // Grey when both bars are flat, else the sign of Score picks a colour setting;
                // each read parses a new brush.
                if (GreenHeight == 0.0 && RedHeight == 0.0)
                {
                    return (Brush)(new BrushConverter().ConvertFrom("#b8b8b8"));
                }

                if (this.Score < 0)
                {
                    return (Brush)(new BrushConverter().ConvertFrom(Settings.Default.NegativeColor));
                }
                else
                {
                    return (Brush)(new BrushConverter().ConvertFrom(Settings.Default.PostiveColor));
                }
            }
        }

        public bool isLocked
        {
            get
            {
                return this.islocked;
            }
            set
            {
                this.islocked = value;
                // Calling Notify also refreshes LockedButtonVisibility, which reads this flag.
                this.Notify();
            }
        }

        public Visibility LockedButtonVisibility
        {
            get { return isLocked ? Visibility.Visible : Visibility.Hidden; }
        }
        public Visibility HyperModeVisibility
        {
            get { return HyperMode ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility ScoreVisibility
        {
            get { return HyperMode ? Visibility.Hidden : Visibility.Visible; }
        }
        public double WindowHeight { get; set; }
        public double RedHeight { get; set; }
        public double GreenHeight { get; set; }
        public double GreenHeight_Previous { get; set; }
        public double RedHeight_Previous { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
