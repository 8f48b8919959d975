;; Stand-in for the engine's AutoCAD beam arrangement routine, which is not in this source.
