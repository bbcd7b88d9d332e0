// The host's part and no more: BepInEx's chainloader loads the plug-in, then the game runs
// two seconds of frames and ends.
Host.Load<SoDControllerFix.Plugin>();
Host.Run(2f);
