namespace Vitals;

/// <summary>Where a display shows. Stored in the preferences as its number.</summary>
public enum Place { Off, Hud, LeftWrist, RightWrist, HudAndLeftWrist, HudAndRightWrist }

/// <summary>The HUD corner a display is anchored to.</summary>
public enum Corner { BottomLeft, BottomRight, TopLeft, TopRight, BottomCenter, TopCenter }

/// <summary>One per entry of Mod.Skins, in that order, since the stored value indexes it.</summary>
public enum SkinSel { Auto, Fan, Candy, Pixel, Hero, Terminal }

/// <summary>One per entry of Mod.Pals, in that order.</summary>
public enum PaletteSel { Cyber, Violet, Sunset, Amber, Olive, Pastel, Teal, Ember, Earth }

public enum FaceStyle { Auto, Color, Pixel, ThresholdYellow, Outline, Terminal, Dither }

public enum SelfSource { Camera, Cartoon }

/// <summary>Controller buttons, in the order of ControllerInput.Names.</summary>
public enum Btn { None, A, B, Stick, Trigger, Grip, Menu }
