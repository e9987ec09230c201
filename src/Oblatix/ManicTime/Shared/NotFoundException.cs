namespace Oblatix.ManicTime.Shared;

public class NotFoundException(string message) : Exception(message);
