namespace Oblatix.ManicTime.Shared;

public class OperationValidationException(string message) : Exception(message);
