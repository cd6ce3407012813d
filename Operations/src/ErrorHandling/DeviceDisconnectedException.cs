/*
 * Exception type that marks a device disconnect within the operations layer.
 */
using System;

namespace Operations.ErrorHandling;

internal sealed class DeviceDisconnectedException : Exception;
