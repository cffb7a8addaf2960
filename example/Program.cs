/*
 * Plays the game's part for the plug-in: usage `dotnet run --project example -- <folder>`, where
 * the folder is BepInEx's config path holding the saved files (ParkEditor/moves.json and
 * ParkEditor/window2.json). Runs three seconds of frames as the host and prints the scene.
 */
Game.Start(args.Length > 0 ? args[0] : "config", host: true);
Game.Run(3f);
Game.Print();
