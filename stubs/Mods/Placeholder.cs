namespace HPBarheim.Mods { }
