// Stand-in for the engine's beam arrangement planner, which is not in this source.
