/*
 * Enumerates four destination kinds: player, extraction, truck and open extraction.
 */
namespace CartPilot;

enum Destination { Player, Extraction, Truck, ExtractionOpen }
