/*
 * An exception that carries a caption and a list of user choices, each an action paired with its
 * button text. Both constructors copy the given actions. When none are passed, they add one no-op
 * action labelled with the Ok resource, so Actions is never empty after construction.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Configurations
{
	public class ConfigurationWarningException : Exception
	{
		private readonly List<Tuple<Action, string>> _actions;

		public ConfigurationWarningException(string message, string caption, params Tuple<Action, string>[] actions)
			: base(message)
		{
			this.Caption = caption;
			this._actions = new List<Tuple<Action, string>>(actions);

			if (this._actions.Count == 0)
			{
				this.AddDefaultAction();
			}
		}

		public ConfigurationWarningException(string message, Exception innerException, params Tuple<Action, string>[] actions)
			: base(message, innerException)
		{
			// The caption is the inner exception's type name, so innerException must not be null.
			this.Caption = innerException.GetType().Name;
			this._actions = new List<Tuple<Action, string>>(actions);

			if (this._actions.Count == 0)
			{
				this.AddDefaultAction();
			}
		}

		public IList<Tuple<Action, string>> Actions
		{
			get { return this._actions;}
		}

		public string Caption { get; set; }

		private void AddDefaultAction()
		{
			this._actions.Add(new Tuple<Action, string>(() => { }, Resources.Ok));
		}
	}
}
