/*
 * Defines the three activity modes; Normal is the zero value and so the default.
 */
using System.Text.Json;

namespace LanraRio.Activity;

public enum ActivityMode { Normal, Gaming, Developer }
