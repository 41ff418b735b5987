# LORVIBEX server image: the base server image with this project's management files (server-object
# versions, auth server configs, settings, the deploy template) from the exported folder baked in.
# The editor puts the server base image into FROM when it exports the server.
FROM {{DOCKER_IMAGE}}
COPY Management/ /lorvibex/management/
