/*
 * Bindable wrapper for one translated string: Value looks up the section and key through
 * TranslationManager on each read. A weak language-changed subscription raises PropertyChanged for
 * Value, so bindings read it again in the new language.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace ChatFlow.Translation
{
	class TranslationData : INotifyPropertyChanged, IWeakEventListener
	{
		private string _section;
		private string _key;

		internal TranslationData(string section, string key)
		{
			_key = key;
			_section = section;
			LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
		}

		/// <summary>
		/// The weak subscription does not keep this object alive, so the finalizer can run and
		/// unregister it.
		/// </summary>
		~TranslationData()
		{
			LanguageChangedEventManager.RemoveListener(TranslationManager.Instance, this);
		}


		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			try
			{
				PropertyChanged(this, e);
			}
			catch
			{
			}
		}

		public object Value
		{
			get
			{
				return TranslationManager.Translate(_section, _key);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(LanguageChangedEventManager) && PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("Value"));
				return true;
			}
			return false;
		}
	}
}
