/*
 * Names two workspace commands, Build and Test; Build is the zero value and default.
 */
using System.Diagnostics;

namespace LanraRio.Activity;

public enum WorkspaceBuildCommand { Build, Test }
