/*
 * Defines a downloadable news alert with an ID, an optional expiry and display text. The derived
 * type is picked during deserialization by its serialized type name, and it decides what opening
 * the alert does.
 */
using Garvetix.Ships;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using System;
using System.Linq;
using Halfling.Serialization;
using NV = Halfling.Geometry.Vector2;
using Halfling.ObjectText;
using Garvetix.Gui;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;

namespace Garvetix.News
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class NewsAlert
	{
		[Serialize]
		public string ID;

		[Serialize(Optional = true)]
		public DateTime? ExpiresAfter;

		[Serialize]
		public string Text;


		/// <summary>
		/// Hidden state is stored in settings and keyed by ID, so it still applies when the same
		/// alert is downloaded again.
		/// </summary>
		public bool IsHidden => Settings.HiddenNewsAlerts.Contains(ID);


		public abstract void OpenAlert();
	}
}
