/*
 * Exceptions for a missing record and a failed operation validation.
 */
namespace Oblatix.ManicTime.Shared;

public class NotFoundException(string message) : Exception(message);

public class OperationValidationException(string message) : Exception(message);
