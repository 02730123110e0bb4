/*
 * Extends the combo box with two behaviours. A borderless label over the text area mirrors Text
 * and is shown only while the control is disabled, so the value stays readable. In DropDownList
 * style, letters and digits typed while the list is closed build up a prefix, and the first item
 * whose displayed text starts with it, ignoring case, is selected. A one-second timer clears the
 * prefix once typing pauses.
 */
using System;




using System.Windows.Forms;

using System.Drawing;

using System.Data;

using System.ComponentModel;



namespace Garlavel.Controls {
    public class ComboEdit : ComboBox, IDataField {

        /// <summary>
        /// Backing store for the IDataField name; nothing in this class reads it.
        /// </summary>
        string fDataField;

        [Category("Data")]

        public string DataField {

            get { return fDataField; }

            set { fDataField = value; }


        }



        /// <summary>
        /// The prefix typed so far. It grows by one character per accepted key and is emptied only
        /// by the timer tick.
        /// </summary>
        string fFiltro = "";

        /// <summary>
        /// Fires once, 1000 ms after the last accepted key. The tick handler disables it again, so
        /// it never repeats on its own.
        /// </summary>
        Timer fTimer;

        /// <summary>
        /// Overlay shown in place of the normal text while disabled. Its background is copied from
        /// BackColor once in the constructor, so later BackColor changes do not reach it.
        /// </summary>
        Label tmpDisable;

        public ComboEdit() {

            fTimer = new Timer();

            fTimer.Interval = 1000;

            fTimer.Enabled = false;

            fTimer.Tick += fTimer_Tick;



            tmpDisable = new Label();

            tmpDisable.AutoSize = false;

            tmpDisable.ResetText();

            tmpDisable.BackColor = this.BackColor;

            tmpDisable.Visible = false;

            tmpDisable.TextAlign = ContentAlignment.MiddleLeft;

            // Added as a child so it draws on top of the combo box and moves with it. OnResize
            // supplies its bounds.
            this.Controls.Add(tmpDisable);





        }



        protected override void OnResize(EventArgs e) {

            base.OnResize(e);



            // With the 2-pixel inset, a 120 x 21 control gets a 99 x 17 label, which leaves the
            // right-hand 19 pixels uncovered.
            tmpDisable.Location = new Point(2, 2);

            // Resizes only when the control is larger than the inset, so the label is never set
            // to a zero or negative size.
            if (this.Height > 4) {

                tmpDisable.Height = this.Height - 4;

            }

            if (this.Width > 21) {

                tmpDisable.Width = this.Width - 21;

            }



        }



        protected override void OnEnabledChanged(EventArgs e) {

            base.OnEnabledChanged(e);

            // The overlay is visible exactly when the control is disabled, so enabling it uncovers
            // the normal text again.
            tmpDisable.Visible = !this.Enabled;



        }



        protected override void OnTextChanged(EventArgs e) {

            base.OnTextChanged(e);

            // Keeps the overlay in step with every text change, including selection changes that
            // alter Text.
            tmpDisable.Text = this.Text;

        }



        /// <summary>
        /// Ends a typing run, so the next accepted key starts a new prefix with its own character.
        /// </summary>
        void fTimer_Tick(object sender, EventArgs e) {

            fTimer.Enabled = false;

            fFiltro = "";

        }





        protected override void OnPaintBackground(PaintEventArgs pevent) {

         // The hint is set before the base call so that base drawing and any Paint handlers use
         // anti-aliased text.
         pevent.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

         base.OnPaintBackground(pevent);

        }



        protected override void OnPaint(PaintEventArgs e) {

         e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

         base.OnPaint(e);

        }



        protected override void OnDrawItem(DrawItemEventArgs e) {

         e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

         // DrawItem is raised only in owner-draw modes. Its handlers receive this Graphics with
         // the hint already set.
         base.OnDrawItem(e);

        }



        protected override void OnKeyPress(KeyPressEventArgs e) {

            if (DropDownStyle == ComboBoxStyle.DropDownList) {

                if (char.IsDigit(e.KeyChar) || char.IsLetter(e.KeyChar)) {

                    if (!DroppedDown) {

                        // Stop then Start restarts the countdown, so the prefix survives while
                        // each key follows the last within a second. Typing a then b quickly
                        // searches ab; a pause before b searches b alone.
                        if (!fTimer.Enabled) {

                            fTimer.Start();

                        }

                        else {

                            fTimer.Stop();

                            fTimer.Start();

                        }



                        fFiltro += e.KeyChar;



                        // A DataView source is searched row by row on the DisplayMember column.
                        // The match is selected through its ValueMember value rather than by
                        // index.
                        if (!string.IsNullOrEmpty(DisplayMember) && DataSource is DataView) {

                            try {



                                DataView t = DataSource as DataView;



                                for (int i = 0; i < t.Count; i++) {

                                    // The first matching row in view order wins. If none matches,
                                    // the selection stays as it was.
                                    if (t[i][DisplayMember].ToString().ToUpper().StartsWith(fFiltro.ToUpper())) {

                                        SelectedValue = t[i][ValueMember];

                                        break;

                                    }

                                }



                                // Handled is set only when the search completes, which suppresses
                                // the default key handling. If the lookup throws, the key falls
                                // through to that default handling.
                                e.Handled = true;

                            }

                            catch (Exception) {

                            }



                        }



                        else if (Items.Count > 0) {

                            try {

                                // Unbound or non-DataView lists match on each item's displayed text.
                                for (int i = 0; i < Items.Count; i++) {

                                    if (GetItemText(Items[i]).ToUpper().StartsWith(fFiltro.ToUpper())) {

                                        SelectedIndex = i;

                                        break;

                                    }

                                }

                                e.Handled = true;

                            }

                            catch (Exception) {

                            }



                        }

                    }

                }

            }

            // Runs for every key, so KeyPress handlers still see keys that were marked handled.
            base.OnKeyPress(e);

        }



    }

}
