/*
 * Builds and maintains the drawn quads of a ship part. Each graphics slot defined in the rules
 * gets one ManagedShipQuad on its render layer when the part attaches, and its sprite is chosen
 * from the part's damage fraction, operational state and doodad toggle. When the component is
 * added to a part, it finds the toggles, speed value, reset trigger and color source named in the
 * rules and subscribes to their events, and it drops them again on removal. Attaching must come
 * after that add step, because CreateQuads reads the color source and animation inputs found
 * there. Location, rotation, color, animation speed and animation start time are copied to every
 * existing quad when they change, and detaching clears the sprites and discards the quads.
 */
using System;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Graphics;
  /// <summary>
  /// Holds up to twelve optional quad slots plus five optional linked components. A null quad field
  /// means the rules define no such slot or the part is not attached, so every method that touches
  /// the quads checks each one for null.
  /// </summary>
  class PartGraphics : OperationalChainablePartComponent
  {
    public PartGraphicsRules Rules { get; }

    /// <summary>
    /// The same rules object goes to the base component and is also kept here with its
    /// graphics-specific type, so the slot definitions and flags can be read later.
    /// </summary>
    public PartGraphics(PartGraphicsRules rules) : base(rules)
    {
      Rules = rules;
    }

    /// <summary>
    /// Adds expandable debug sections for the doodad toggle, animation toggle and speed value,
    /// after whatever the base component draws.
    /// </summary>
    public override void DoExpandedDebugGui(QuickGui gui)
    {
      base.DoExpandedDebugGui(gui);
      PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_doodadToggle, "DoodadToggle");
      PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_animationToggle, "AnimationToggle");
      PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_animationSpeedFactor, "AnimationSpeedFactor");
    }

    /// <summary>
    /// Each rule reference that is set names a component on the same part, which is looked up by
    /// that value. The matching handler is then attached so later changes reach the quads. The
    /// animation toggle and the speed value share one handler, because GetAnimSpeedFactor combines
    /// them into a single number.
    /// </summary>
    protected override void OnAddedToPart3(Part part)
    {
      if (Rules.DoodadToggle != null)
      {
        _doodadToggle = Part.GetComponent<IPartComponentToggle>(Rules.DoodadToggle.Value);
        _doodadToggle.ToggleChanged += OnDoodadToggleChanged;
      }

      if (Rules.AnimationToggle != null)
      {
        _animationToggle = Part.GetComponent<IPartComponentToggle>(Rules.AnimationToggle.Value);
        // Switching the animation toggle off makes GetAnimSpeedFactor return 0, so the toggle is
        // routed to the speed handler rather than to a sprite update.
        _animationToggle.ToggleChanged += OnAnimationSpeedFactorChanged;
      }

      if (Rules.AnimationSpeedFactor != null)
      {
        _animationSpeedFactor = Part.GetComponent<IPartComponentValue>(Rules.AnimationSpeedFactor.Value);
        _animationSpeedFactor.ValueChanged += OnAnimationSpeedFactorChanged;
      }

      if (Rules.ResetAnimationTrigger != null)
      {
        _resetAnimationTrigger = Part.GetComponent<IPartComponentTrigger>(Rules.ResetAnimationTrigger.Value);
        _resetAnimationTrigger.Triggered += OnResetAnimation;
      }

      if (Rules.GetColorFrom != null)
      {
        _getColorFrom = Part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
        _getColorFrom.ColorChanged += OnColorChanged;
      }

      // Health is watched even when the rules name no linked components, because every visible
      // slot picks its sprite from the part's damage fraction.
      part.HealthChanged += OnPartHealthChanged;
    }

    /// <summary>
    /// Mirrors OnAddedToPart3 handler for handler. Each field is nulled after unsubscribing, so a
    /// later add resolves fresh components and no stale handler stays attached.
    /// </summary>
    protected override void OnRemovedFromPart3(Part part)
    {
      if (_doodadToggle != null)
      {
        _doodadToggle.ToggleChanged -= OnDoodadToggleChanged;
        _doodadToggle                =  null;
      }

      if (_animationToggle != null)
      {
        _animationToggle.ToggleChanged -= OnAnimationSpeedFactorChanged;
        _animationToggle               =  null;
      }
      if (_animationSpeedFactor != null)
      {
        _animationSpeedFactor.ValueChanged -= OnAnimationSpeedFactorChanged;
        _animationSpeedFactor              =  null;
      }

      if (_resetAnimationTrigger != null)
      {
        _resetAnimationTrigger.Triggered -= OnResetAnimation;
        _resetAnimationTrigger           =  null;
      }

      if (_getColorFrom != null)
      {
        _getColorFrom.ColorChanged -= OnColorChanged;
        _getColorFrom              =  null;
      }

      part.HealthChanged -= OnPartHealthChanged;
    }

    /// <summary>
    /// Quads must exist before sprites are set, because UpdateSprites only touches slots whose quad
    /// field is non-null.
    /// </summary>
    protected override void OnPartAttached()
    {
      CreateQuads();
      UpdateSprites();
    }

    /// <summary>
    /// Sprites are cleared while the quad references still exist, and only then are the fields
    /// nulled. After this, the null-checking handlers leave the quads alone until the next attach.
    /// </summary>
    protected override void OnPartDetaching()
    {
      ClearSprites();
      _floor                                                = null;
      _operationalDoodad                                    = null;
      _nonOperationalDoodad                                 = null;
      _toggleOnDoodad                                       = null;
      _toggleOffDoodad                                      = null;
      _operationalLighting                                  = null;
      _walls                                                = null;
      _roof                                                 = null;
      _operationalRoofDoodad                                = null;
      _nonOperationalRoofDoodad                             = null;
      _operationalRoofWindows                               = null;
      _nonOperationalRoofWindows                            = null;
    }

    /// <summary>
    /// Recomputes the combined speed and passes it, with the root node's clock, to each existing
    /// quad. It returns early when the component is not on a part. The clock argument is null when
    /// the part has no root node.
    /// </summary>
    void OnAnimationSpeedFactorChanged(object sender, EventArgs e)
    {
      if (Part == null)
        return;

      var animSpeedFactor = GetAnimSpeedFactor();
      // The same speed value and clock are passed to every slot, so all animations on the part run
      // at one rate.
      _floor?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _operationalDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _nonOperationalDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _toggleOnDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _toggleOffDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _operationalLighting?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _walls?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _roof?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _operationalRoofDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _nonOperationalRoofDoodad?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _operationalRoofWindows?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
      _nonOperationalRoofWindows?.UpdateAnimationSpeedFactor(animSpeedFactor, Part.RootNode?.Clock);
    }

    /// <summary>
    /// Health changes, doodad toggle changes and operational state changes all lead to
    /// UpdateSprites, which re-evaluates every slot and does not patch only the affected one.
    /// </summary>
    private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
    {
      UpdateSprites();
    }

    private void OnDoodadToggleChanged(object sender, EventArgs e)
    {
      UpdateSprites();
    }
    protected override void OnOperational()
    {
      UpdateSprites();
    }

    protected override void OnNonOperational()
    {
      UpdateSprites();
    }

    /// <summary>
    /// Location comes from the base component and is copied to every existing quad, so all slots
    /// stay placed together. Each quad's own offset was set at creation.
    /// </summary>
    protected override void OnLocationChanged()
    {
      if (_floor != null)
      {
        _floor.Location = Location;
      }
      if (_operationalDoodad != null)
      {
        _operationalDoodad.Location = Location;
      }
      if (_nonOperationalDoodad != null)
      {
        _nonOperationalDoodad.Location = Location;
      }
      if (_toggleOnDoodad != null)
      {
        _toggleOnDoodad.Location = Location;
      }
      if (_toggleOffDoodad != null)
      {
        _toggleOffDoodad.Location = Location;
      }
      if (_operationalLighting != null)
      {
        _operationalLighting.Location = Location;
      }
      if (_walls != null)
      {
        _walls.Location = Location;
      }
      if (_roof != null)
      {
        _roof.Location = Location;
      }
      if (_operationalRoofDoodad != null)
      {
        _operationalRoofDoodad.Location = Location;
      }
      if (_nonOperationalRoofDoodad != null)
      {
        _nonOperationalRoofDoodad.Location = Location;
      }
      if (_operationalRoofWindows != null)
      {
        _operationalRoofWindows.Location = Location;
      }
      if (_nonOperationalRoofWindows != null)
      {
        _nonOperationalRoofWindows.Location = Location;
      }
    }

    /// <summary>
    /// Same as OnLocationChanged, but for the base component's rotation.
    /// </summary>
    protected override void OnRotationChanged()
    {
      if (_floor != null)
      {
        _floor.Rotation = Rotation;
      }
      if (_operationalDoodad != null)
      {
        _operationalDoodad.Rotation = Rotation;
      }
      if (_nonOperationalDoodad != null)
      {
        _nonOperationalDoodad.Rotation = Rotation;
      }
      if (_toggleOnDoodad != null)
      {
        _toggleOnDoodad.Rotation = Rotation;
      }
      if (_toggleOffDoodad != null)
      {
        _toggleOffDoodad.Rotation = Rotation;
      }
      if (_operationalLighting != null)
      {
        _operationalLighting.Rotation = Rotation;
      }
      if (_walls != null)
      {
        _walls.Rotation = Rotation;
      }
      if (_roof != null)
      {
        _roof.Rotation = Rotation;
      }
      if (_operationalRoofDoodad != null)
      {
        _operationalRoofDoodad.Rotation = Rotation;
      }
      if (_nonOperationalRoofDoodad != null)
      {
        _nonOperationalRoofDoodad.Rotation = Rotation;
      }
      if (_operationalRoofWindows != null)
      {
        _operationalRoofWindows.Rotation = Rotation;
      }
      if (_nonOperationalRoofWindows != null)
      {
        _nonOperationalRoofWindows.Rotation = Rotation;
      }
    }

    /// <summary>
    /// Reads the current color from the color source and gives it to every quad. This handler is
    /// attached only when the color source was found, so the source is set whenever it runs.
    /// </summary>
    protected void OnColorChanged(object sender, EventArgs e)
    {
      if (_floor != null)
      {
        _floor.Color = _getColorFrom.Color;
      }
      if (_operationalDoodad != null)
      {
        _operationalDoodad.Color = _getColorFrom.Color;
      }
      if (_nonOperationalDoodad != null)
      {
        _nonOperationalDoodad.Color = _getColorFrom.Color;
      }
      if (_toggleOnDoodad != null)
      {
        _toggleOnDoodad.Color = _getColorFrom.Color;
      }
      if (_toggleOffDoodad != null)
      {
        _toggleOffDoodad.Color = _getColorFrom.Color;
      }
      if (_operationalLighting != null)
      {
        _operationalLighting.Color = _getColorFrom.Color;
      }
      if (_walls != null)
      {
        _walls.Color = _getColorFrom.Color;
      }
      if (_roof != null)
      {
        _roof.Color = _getColorFrom.Color;
      }
      if (_operationalRoofDoodad != null)
      {
        _operationalRoofDoodad.Color = _getColorFrom.Color;
      }
      if (_nonOperationalRoofDoodad != null)
      {
        _nonOperationalRoofDoodad.Color = _getColorFrom.Color;
      }
      if (_operationalRoofWindows != null)
      {
        _operationalRoofWindows.Color = _getColorFrom.Color;
      }
      if (_nonOperationalRoofWindows != null)
      {
        _nonOperationalRoofWindows.Color = _getColorFrom.Color;
      }
    }

    /// <summary>
    /// Removes the displayed sprite from each quad but keeps the quad objects; OnPartDetaching
    /// discards them afterwards.
    /// </summary>
    private void ClearSprites()
    {
      if (_floor != null)
      {
        _floor.Sprite = null;
      }
      if (_operationalDoodad != null)
      {
        _operationalDoodad.Sprite = null;
      }
      if (_nonOperationalDoodad != null)
      {
        _nonOperationalDoodad.Sprite = null;
      }
      if (_toggleOnDoodad != null)
      {
        _toggleOnDoodad.Sprite = null;
      }
      if (_toggleOffDoodad != null)
      {
        _toggleOffDoodad.Sprite = null;
      }
      if (_operationalLighting != null)
      {
        _operationalLighting.Sprite = null;
      }
      if (_walls != null)
      {
        _walls.Sprite = null;
      }
      if (_roof != null)
      {
        _roof.Sprite = null;
      }
      if (_operationalRoofDoodad != null)
      {
        _operationalRoofDoodad.Sprite = null;
      }
      if (_nonOperationalRoofDoodad != null)
      {
        _nonOperationalRoofDoodad.Sprite = null;
      }
      if (_operationalRoofWindows != null)
      {
        _operationalRoofWindows.Sprite = null;
      }
      if (_nonOperationalRoofWindows != null)
      {
        _nonOperationalRoofWindows.Sprite = null;
      }
    }

    /// <summary>
    /// For each slot the rules define, the new quad gets: the renderer's quad list for that slot's
    /// layer, a default second argument, the slot's random UV rotation flag and offset, the current
    /// location and rotation, the source color (white when there is no color source), the Inflate
    /// value of that layer in the ship rules, the animation speed and the clock. The speed is
    /// computed once and shared by all slots.
    /// </summary>
    private void CreateQuads()
    {
      // Computed before any quad is made, so quads created in the same attach start with the same
      // speed.
      var animSpeedFactor = GetAnimSpeedFactor();
      if (Rules.Floor != null)
      {
        _floor = new(Ship.Renderer.GetLayerQuads(Rules.Floor.Layer), default, Rules.Floor.RandomUVRotation, Location, Rules.Floor.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.Floor.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.OperationalDoodad != null)
      {
        _operationalDoodad = new(Ship.Renderer.GetLayerQuads(Rules.OperationalDoodad.Layer), default, Rules.OperationalDoodad.RandomUVRotation, Location, Rules.OperationalDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.OperationalDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.NonOperationalDoodad != null)
      {
        _nonOperationalDoodad = new(Ship.Renderer.GetLayerQuads(Rules.NonOperationalDoodad.Layer), default, Rules.NonOperationalDoodad.RandomUVRotation, Location, Rules.NonOperationalDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.NonOperationalDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.ToggleOnDoodad != null)
      {
        _toggleOnDoodad = new(Ship.Renderer.GetLayerQuads(Rules.ToggleOnDoodad.Layer), default, Rules.ToggleOnDoodad.RandomUVRotation, Location, Rules.ToggleOnDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.ToggleOnDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.ToggleOffDoodad != null)
      {
        _toggleOffDoodad = new(Ship.Renderer.GetLayerQuads(Rules.ToggleOffDoodad.Layer), default, Rules.ToggleOffDoodad.RandomUVRotation, Location, Rules.ToggleOffDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.ToggleOffDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.OperationalLighting != null)
      {
        _operationalLighting = new(Ship.Renderer.GetLayerQuads(Rules.OperationalLighting.Layer), default, Rules.OperationalLighting.RandomUVRotation, Location, Rules.OperationalLighting.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.OperationalLighting.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.Walls != null)
      {
        _walls = new(Ship.Renderer.GetLayerQuads(Rules.Walls.Layer), default, Rules.Walls.RandomUVRotation, Location, Rules.Walls.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.Walls.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.Roof != null)
      {
        _roof = new(Ship.Renderer.GetLayerQuads(Rules.Roof.Layer), default, Rules.Roof.RandomUVRotation, Location, Rules.Roof.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.Roof.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.OperationalRoofDoodad != null)
      {
        _operationalRoofDoodad = new(Ship.Renderer.GetLayerQuads(Rules.OperationalRoofDoodad.Layer), default, Rules.OperationalRoofDoodad.RandomUVRotation, Location, Rules.OperationalRoofDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.OperationalRoofDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.NonOperationalRoofDoodad != null)
      {
        _nonOperationalRoofDoodad = new(Ship.Renderer.GetLayerQuads(Rules.NonOperationalRoofDoodad.Layer), default, Rules.NonOperationalRoofDoodad.RandomUVRotation, Location, Rules.NonOperationalRoofDoodad.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.NonOperationalRoofDoodad.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.OperationalRoofWindows != null)
      {
        _operationalRoofWindows = new(Ship.Renderer.GetLayerQuads(Rules.OperationalRoofWindows.Layer), default, Rules.OperationalRoofWindows.RandomUVRotation, Location, Rules.OperationalRoofWindows.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.OperationalRoofWindows.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
      if (Rules.NonOperationalRoofWindows != null)
      {
        _nonOperationalRoofWindows = new(Ship.Renderer.GetLayerQuads(Rules.NonOperationalRoofWindows.Layer), default, Rules.NonOperationalRoofWindows.RandomUVRotation, Location, Rules.NonOperationalRoofWindows.Offset, Rotation, _getColorFrom?.Color ?? Halfling.Graphics.Color.White, Ship.Rules.RenderLayers[Rules.NonOperationalRoofWindows.Layer].Inflate, animSpeedFactor, Part.RootNode?.Clock);
      }
    }

    /// <summary>
    /// Floor, walls and roof always show a sprite. Operational slots show only while IsOperational
    /// is true, and non-operational slots only while it is false. Toggle doodads follow the doodad
    /// toggle and, unless ShowToggledDoodadsWhenNotOperational is set, appear only while the part
    /// is operational. A hidden slot keeps its quad but has its sprite set to null.
    /// </summary>
    private void UpdateSprites()
    {
      if (_floor != null)
      {
        // The sprite comes from the slot's rules by damage fraction, so the same slot can switch
        // artwork as the part loses health.
        _floor.SetSprite(Rules.Floor.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
      }
      if (_operationalDoodad != null)
      {
        if (IsOperational)
        {
          _operationalDoodad.SetSprite(Rules.OperationalDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _operationalDoodad.Sprite = null;
        }
      }
      if (_nonOperationalDoodad != null)
      {
        if (!IsOperational)
        {
          _nonOperationalDoodad.SetSprite(Rules.NonOperationalDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _nonOperationalDoodad.Sprite = null;
        }
      }
      if (_toggleOnDoodad != null)
      {
        // Example: toggle on, part not operational and the flag false gives false, so the
        // on-doodad is hidden. The off-doodad at the next check is hidden too, because its toggle
        // test fails.
        if (_doodadToggle.IsToggleOn && (Rules.ShowToggledDoodadsWhenNotOperational || IsOperational))
        {
          _toggleOnDoodad.SetSprite(Rules.ToggleOnDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _toggleOnDoodad.Sprite = null;
        }
      }
      if (_toggleOffDoodad != null)
      {
        if (!_doodadToggle.IsToggleOn && (Rules.ShowToggledDoodadsWhenNotOperational || IsOperational))
        {
          _toggleOffDoodad.SetSprite(Rules.ToggleOffDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _toggleOffDoodad.Sprite = null;
        }
      }
      // Lighting follows the same operational rule as the operational doodad, so lights go dark
      // when the part stops working.
      if (_operationalLighting != null)
      {
        if (IsOperational)
        {
          _operationalLighting.SetSprite(Rules.OperationalLighting.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _operationalLighting.Sprite = null;
        }
      }
      if (_walls != null)
      {
        _walls.SetSprite(Rules.Walls.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
      }
      if (_roof != null)
      {
        _roof.SetSprite(Rules.Roof.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
      }
      if (_operationalRoofDoodad != null)
      {
        if (IsOperational)
        {
          _operationalRoofDoodad.SetSprite(Rules.OperationalRoofDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _operationalRoofDoodad.Sprite = null;
        }
      }
      if (_nonOperationalRoofDoodad != null)
      {
        if (!IsOperational)
        {
          _nonOperationalRoofDoodad.SetSprite(Rules.NonOperationalRoofDoodad.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _nonOperationalRoofDoodad.Sprite = null;
        }
      }
      if (_operationalRoofWindows != null)
      {
        if (IsOperational)
        {
          _operationalRoofWindows.SetSprite(Rules.OperationalRoofWindows.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _operationalRoofWindows.Sprite = null;
        }
      }
      if (_nonOperationalRoofWindows != null)
      {
        if (!IsOperational)
        {
          _nonOperationalRoofWindows.SetSprite(Rules.NonOperationalRoofWindows.GetAtlasSpriteForDamage(Part.DamageFraction), Part.RootNode?.Clock);
        }
        else
        {
          _nonOperationalRoofWindows.Sprite = null;
        }
      }
    }

    /// <summary>
    /// Animation setting to restart the animation timers.
    /// Only done when enabled via a trigger
    /// causing the animations stay in sync,
    /// even if components are added at runtime.
    /// </summary>
    void OnResetAnimation(object sender, EventArgs e)
    {
      // The clock's time is needed as the new start time, so nothing happens without a root node.
      if (Part?.RootNode == null)
      {
        return;
      }

      // Every quad gets this single timestamp, so all slots restart their animations in step with
      // one another.
      var time      = Part.RootNode.Clock.Time;
      if (_floor != null)
        _floor.AnimationStartTime = time;
      if (_operationalDoodad != null)
        _operationalDoodad.AnimationStartTime = time;
      if (_nonOperationalDoodad != null)
        _nonOperationalDoodad.AnimationStartTime = time;
      if (_toggleOnDoodad != null)
        _toggleOnDoodad.AnimationStartTime = time;
      if (_toggleOffDoodad != null)
        _toggleOffDoodad.AnimationStartTime = time;
      if (_operationalLighting != null)
        _operationalLighting.AnimationStartTime = time;
      if (_walls != null)
        _walls.AnimationStartTime = time;
      if (_roof != null)
        _roof.AnimationStartTime = time;
      if (_operationalRoofDoodad != null)
        _operationalRoofDoodad.AnimationStartTime = time;
      if (_nonOperationalRoofDoodad != null)
        _nonOperationalRoofDoodad.AnimationStartTime = time;
      if (_operationalRoofWindows != null)
        _operationalRoofWindows.AnimationStartTime = time;
      if (_nonOperationalRoofWindows != null)
        _nonOperationalRoofWindows.AnimationStartTime = time;
    }

    /// <summary>
    /// Calculate the animation speed factor between the toggle and speed.
    /// Toggle false -animSpeed = 0
    /// Toggle true - animSpeed = AnimationSpeedFactor (near-zero values count as 0)
    /// </summary>
    float GetAnimSpeedFactor()
    {
      // Without an animation toggle, the speed counts as enabled. Examples: no toggle and no speed
      // value gives 1; toggle on and a value of 0.00005 gives 0; a value of -2 gives -2, since the
      // absolute value is used only for the near-zero test; toggle off gives 0 whatever the value.
      if (_animationToggle == null || _animationToggle.IsToggleOn)
      {
        float speed = _animationSpeedFactor?.Value ?? 1;
        return Halfling.Mathx.Abs(speed) < 0.0001 ? 0 : speed;
      }
      return 0;
    }

    /// <summary>
    /// These linked components are found in OnAddedToPart3 from the rule references and set back to
    /// null in OnRemovedFromPart3. Each stays null when its rule reference is absent.
    /// </summary>
    IPartComponentToggle?     _doodadToggle;
    IPartComponentToggle?     _animationToggle;
    IPartComponentValue?      _animationSpeedFactor;
    IPartComponentTrigger?    _resetAnimationTrigger;
    IPartComponentColor?      _getColorFrom;
    /// <summary>
    /// These quads are created in OnPartAttached only for slots the rules define, and set back to
    /// null in OnPartDetaching.
    /// </summary>
    ManagedShipQuad?          _floor;
    ManagedShipQuad?          _operationalDoodad;
    ManagedShipQuad?          _nonOperationalDoodad;
    ManagedShipQuad?          _toggleOnDoodad;
    ManagedShipQuad?          _toggleOffDoodad;
    ManagedShipQuad?          _operationalLighting;
    ManagedShipQuad?          _walls;
    ManagedShipQuad?          _roof;
    ManagedShipQuad?          _operationalRoofDoodad;
    ManagedShipQuad?          _nonOperationalRoofDoodad;
    ManagedShipQuad?          _operationalRoofWindows;
    ManagedShipQuad?          _nonOperationalRoofWindows;
  }
