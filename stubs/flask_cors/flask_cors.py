# A stand-in for the flask_cors package (missing on these machines and not installable):
# moto_server imports it and calls only CORS(app). Put this folder on PYTHONPATH.


def CORS(app, *args, **kwargs):
    return app
