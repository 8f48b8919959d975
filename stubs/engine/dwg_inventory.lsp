;; Stand-in for the engine's AutoCAD drawing inventory routine, which is not in this source.
