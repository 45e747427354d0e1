/*
 * Defines a segmented view whose options are child views that each hold a text, and reports the
 * chosen value through an event and a property change notification.
 */
using System;
using System.Collections.Generic;

using System.Collections;

using Xamarin.Forms;

namespace MobileTechnician
{
    public class SegmentedControl : View, IViewContainer<SegmentedControlOption>
    {
        public SegmentedControl()
        {
            Children = new List<SegmentedControlOption>();
        }

        /// <summary>
        /// Options are added to this list directly; a List raises no change notifications, and the
        /// setter can replace the whole list.
        /// </summary>
        public IList<SegmentedControlOption> Children { get; set; }

        #region Property change

        public event ValueChangedEventHandler ValueChanged;

        public delegate void ValueChangedEventHandler(object sender, EventArgs e);

        private string selectedValue;
        public string SelectedValue
        {
            get { return selectedValue; }
            // ValueChanged fires only when a handler is attached, the property change notification
            // always; both fire even if the value did not change.
            set
            {
                selectedValue = value;
                if (ValueChanged != null)
                {
                    ValueChanged(this, EventArgs.Empty);
                }
                OnPropertyChanged("SelectedValue");
            }
        }

        private int selectindex;
        /// <summary>
        /// Plain storage: setting the index neither changes SelectedValue nor raises any
        /// notification, so whoever sets one must keep the other in step.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectindex; }
            set { selectindex = value; }
        }


        #endregion
    }
    public class SegmentedControlOption : View
    {

        /// <summary>
        /// The change callback writes the new value back through Text; SetValue with an unchanged
        /// value raises no further change, so this does not loop.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            propertyName: "Text",
            returnType: typeof(string),
            declaringType: typeof(SegmentedControlOption),
            defaultValue: "",
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => ((SegmentedControlOption)bindable).Text = (string)newValue);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }
}
