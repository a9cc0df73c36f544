/*
 * Describes a store for one resource type with a current amount, a maximum and a drainable flag.
 * HasResources and RemainingCapacity are derived from these by default members, so
 * RemainingCapacity turns negative whenever Resources exceeds MaxResources.
 */
using Garvetix.Data;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick.WidgetModifiers;
using Garvetix.Gui;
using Garvetix.Ships.Roles;
using Halfling.Serialization;
using Halfling;
using JetBrains.Annotations;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Localization;
using Garvetix.Resources;
using Halfling.Graphics;
using Halfling.Serialization.Generic;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui;

namespace Garvetix.Ships.Parts.Resources
{
    internal interface ISimpleResourceStorage
    {
        ID<ResourceRules> ResourceType { get; }

        int Resources { get; set; }
        int MaxResources { get; }
        public bool HasResources => this.Resources > 0;
        public int RemainingCapacity => MaxResources - this.Resources;
        bool IsDrainable { get; }

        void AddResources(int amount);
    }
}
