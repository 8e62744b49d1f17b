namespace MelteFen.Domain;
