stand-in signature of Config.HEX
