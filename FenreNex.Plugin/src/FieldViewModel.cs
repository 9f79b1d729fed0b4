/*
 * Holds one contact field as a pair: a new value and an existing (old) value, both read and
 * written through delegates supplied by the caller. CanSync decides whether the new value should
 * be copied over the old one, ForeColor turns red when it should, and Sync performs the copy.
 * BatchMode holds back the OldValue, CanSync and ForeColor notifications while fields are synced,
 * then raises them once when it is switched off. Selecting a field reports it to the parent
 * ContactViewModel as its SelectedField. The phone and photo subclasses replace the CanSync
 * comparison.
 */
namespace FenreNex.Plugin
{
    using System;
    using System.Windows.Media;
    using System.Windows;

    public class FieldViewModel : NotifyPropertyChanged, IDisposable
    {
        private Func<string> _getter;
        private Action<string> _setter;
        
        private Func<string> _getterOldValue;
        private Action<string> _setterOldValue;

        private ContactViewModel _parent;
        private Boolean _isSelected = false;

        private String _oldValue = String.Empty;

        private Boolean _batchMode = false;

        public FieldViewModel(ContactViewModel parent,
            String name,
            Func<string> getterNewValue,
            Action<string> setterNewValue,
            Func<string> getterOldValue,
            Action<string> setterOldValue)
        {
            this.FieldName = name;

            _getter = getterNewValue;
            _setter = setterNewValue;

            _getterOldValue = getterOldValue;
            _setterOldValue = setterOldValue;

            _parent = parent;
        }

        public String FieldName
        {
            get;
            private set;
        }

        /// <summary>
        /// This is the display kind for the field: plain fields report "text", and photo fields
        /// override it with "img".
        /// </summary>
        public virtual String Kind
        {
            get
            {
                return "text";
            }
        }
               
        public String NewValue
        {
            get
            {
                return _getter();
            }

            set
            {
                // No NewValue notification is raised here, only the notifications for the two
                // properties derived from it.
                _setter(value);

                // reevaluate
                RaisePropertyChangedEvent("CanSync");
                RaisePropertyChangedEvent("ForeColor");
            }
        }

        public String OldValue
        {
            get
            {
                return _getterOldValue();
            }

            set
            {
                _setterOldValue(value);

                // In batch mode the old value is still written at once; only its notifications
                // wait for the BatchMode setter.
                if (!this.BatchMode)
                {
                    // reevaluate
                    RaisePropertyChangedEvent("OldValue");
                    RaisePropertyChangedEvent("CanSync");
                    RaisePropertyChangedEvent("ForeColor");
                }
            }            
        }

        public Brush ForeColor
        {
            get
            {
                // This is computed from CanSync on every read, so bound views see it change only
                // when a ForeColor notification is raised.
                return this.CanSync ? Brushes.Red : SystemColors.WindowTextBrush;
            }
        }

        /// <summary>
        /// For example, new "A" and old "B" gives true; an empty new value gives false whatever the
        /// old value is; equal strings give false.
        /// </summary>
        public virtual Boolean CanSync
        {
            get
            {
                // require new value && difference
                return !String.IsNullOrEmpty(NewValue) && this.OldValue != NewValue;
            }
        }

        public Boolean BatchMode
        {
            get
            {
                return _batchMode;
            }
            set
            {
                // Notifications fire only on the change from true to false; setting true, or
                // setting false while already false, raises nothing.
                if (_batchMode && !value)
                {
                    // reevaluate
                    RaisePropertyChangedEvent("OldValue");
                    RaisePropertyChangedEvent("CanSync");
                    RaisePropertyChangedEvent("ForeColor");
                }

                _batchMode = value;
            }
        }

        public void Sync()
        {
            try
            {
                // A field that cannot sync is left untouched, so Sync can be called on every field
                // of a contact.
                if (this.CanSync)
                {
                    // The copy goes through the OldValue setter, so its notifications are held
                    // back in batch mode.
                    this.OldValue = this.NewValue;

                    // outside batch mode, write the value back so the new value is refreshed
                    if (!this.BatchMode)
                    {
                        // Writing NewValue raises CanSync and ForeColor again; for a plain field
                        // these now read false because both values are equal.
                        this.NewValue = this.OldValue;
                    }
                }
            }
            catch (Exception)
            {
                // suppress any exceptions during sync
            }
        }

        public Boolean IsFieldSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // The XOR lets only real changes through, so setting the same value raises no
                // event, and deselecting does not clear the parent's SelectedField.
                if ( _isSelected ^ value )
                {
                    _isSelected = value;

                    if (_isSelected)
                    {
                        _parent.SelectedField = this;
                    }

                    RaisePropertyChangedEvent("IsFieldSelected");
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// After this call, reading NewValue, OldValue or CanSync invokes a null delegate and
        /// throws.
        /// </summary>
        public void Dispose()
        {
            _getter = null;
            _setter = null;

            _getterOldValue = null;
            _setterOldValue = null;

            _parent = null;
        }

        #endregion
    }

    /// <summary>
    /// Phones - normalize representation of phone numbers (removing special characters)
    /// Need to base 'can sync' on its normalized form
    /// </summary>
    public class PhoneFieldViewModel : FieldViewModel
    {
        public PhoneFieldViewModel(ContactViewModel parent,
            String name,
            Func<string> getterNewValue,
            Action<string> setterNewValue,
            Func<string> getterOldValue,
            Action<string> setterOldValue)
            : base(parent, name, getterNewValue, setterNewValue, getterOldValue, setterOldValue)
        {
        }

        /// <summary>
        /// For example, new "+1 (20) 300-40" and old "12030040" both reduce to "12030040", so no
        /// sync is offered even though the strings differ.
        /// </summary>
        public override Boolean CanSync
        {
            get
            {
                // base.CanSync already requires a non-empty new value that differs as a string;
                // only then are the digits compared.
                if (base.CanSync)
                {
                    // allow a sync into an empty existing field
                    if (String.IsNullOrEmpty(this.OldValue))
                    {
                        return true;
                    }
                    
                    // Every run of non-digit characters is removed, leaving only the digits in
                    // their original order.
                    String normalizedNewValue = System.Text.RegularExpressions.Regex.Replace(this.NewValue, @"[^\d]+", "");
                    String normalizedOldValue = System.Text.RegularExpressions.Regex.Replace(this.OldValue, @"[^\d]+", "");

                    return normalizedNewValue != normalizedOldValue;
                }
                else
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Photos - set kind to "img"
    /// Need to base 'can sync' on their comparison
    /// </summary>
    public class PhotoFieldViewModel : FieldViewModel
    {
        public PhotoFieldViewModel(ContactViewModel parent,
            String name,
            Func<string> getterNewValue,
            Action<string> setterNewValue,
            Func<string> getterOldValue,
            Action<string> setterOldValue)
            : base(parent, name, getterNewValue, setterNewValue, getterOldValue, setterOldValue)
        {
        }

        public override String Kind
        {
            get
            {
                return "img";
            }
        }
    
        /// <summary>
        /// base.CanSync is not used, so when both values are non-empty even identical strings reach
        /// the image comparison.
        /// </summary>
        public override Boolean CanSync
        {
            get
            {
                if (String.IsNullOrEmpty(this.NewValue))
                {
                    return false;
                }

                // fill the old value if its empty
                if (String.IsNullOrEmpty(this.OldValue))
                {
                    return true;
                }
                else
                {
                    // Two non-empty values go to ImageUtils.EqualImages, and a sync is offered
                    // when it reports them different.
                    return !ImageUtils.EqualImages(this.OldValue, this.NewValue);
                }
            }
        }      
    }
}
